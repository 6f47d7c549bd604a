namespace TormeRo
{
    /// <summary>
    /// One LED of the matrix: the colour Column.Update and the frame paint on it, as a hex string.
    /// </summary>
    public class Pixel
    {
        public string Color { get; set; }
    }
}
