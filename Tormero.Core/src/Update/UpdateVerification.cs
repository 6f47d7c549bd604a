namespace Tormero.Core.Update;

/// <summary>
/// An installer's Authenticode signature status, checked before it's trusted to touch the
/// machine.
/// </summary>
public static class UpdateVerification
{
    /// <summary>
    /// Status <b>and</b> signer of the file at <paramref name="path"/>, from one verdict of
    /// <see cref="Authenticode.Verify"/>.
    /// </summary>
    public static (bool Valid, string Signer) Verify(string path) => Authenticode.Verify(path);
}
