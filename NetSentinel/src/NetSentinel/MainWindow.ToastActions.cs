using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace NetSentinel;

/// <summary>
/// The buttons on an alert. They open a registered link, and the link handler only
/// writes a small request file. The program reads those files when it runs and makes
/// the change itself.
/// </summary>
public static class ToastActions
{
    private const string Scheme = "tormero";

    private static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NetSentinel");
    private static string RequestFolder => Path.Combine(Root, "requests");
    private static string HandlerScript => Path.Combine(Root, "protocol", "handle-action.ps1");
    private static string TokenFile => Path.Combine(Root, "token");
    private static string? token;
    private static string Token => token ??= LoadToken();

    private static string LoadToken()
    {
        try
        {
            string existing = File.ReadAllText(TokenFile).Trim();
            if (existing.Length == 64)
            {
                return existing;
            }
        }
        catch (IOException)
        {
        }
        string created = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        Directory.CreateDirectory(Root);
        File.WriteAllText(TokenFile, created);
        return created;
    }

    // The command line hands the whole link address to the script as a single string.
    private const string HandlerSource = """
        param([string]$uri)
        $u = [Uri]$uri
        $action = $u.Host
        $path = [Uri]::UnescapeDataString($u.AbsolutePath.TrimStart('/'))
        $token = $u.Query.TrimStart('?')
        if (($action -ne 'allow' -and $action -ne 'block') -or [string]::IsNullOrEmpty($path)) { exit 1 }
        $dir = Join-Path $env:LOCALAPPDATA 'NetSentinel\requests'
        New-Item -ItemType Directory -Force -Path $dir | Out-Null
        $name = [guid]::NewGuid().ToString('N')
        $body = [ordered]@{ action = $action; path = $path; token = $token } | ConvertTo-Json
        $tmp = Join-Path $dir "$name.tmp"
        Set-Content -Path $tmp -Value $body -Encoding UTF8
        Move-Item -Path $tmp -Destination (Join-Path $dir "$name.json")
        """;

    public static string AllowUri(string appPath) => $"{Scheme}://allow/" + Uri.EscapeDataString(appPath) + "?" + Token;
    public static string BlockUri(string appPath) => $"{Scheme}://block/" + Uri.EscapeDataString(appPath) + "?" + Token;

    /// <summary>Writes the link handler script and registers the link scheme for the
    /// current user.</summary>
    public static void Register()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(HandlerScript)!);
        File.WriteAllText(HandlerScript, HandlerSource, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme))
        {
            key.SetValue(null, "URL:Tormero");
            key.SetValue("URL Protocol", string.Empty, RegistryValueKind.String);
        }
        using RegistryKey command = Registry.CurrentUser.CreateSubKey(
            @"Software\Classes\" + Scheme + @"\shell\open\command");
        command.SetValue(null,
            "powershell.exe -NoProfile -NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass "
            + "-File \"" + HandlerScript + "\" \"%1\"",
            RegistryValueKind.String);
    }

    /// <summary>Action and path pairs left by notification buttons, and removes the
    /// files that were read. A file that will not read is removed too, or it is both
    /// re-processed forever and left behind to grow.</summary>
    public static List<(string Action, string Path)> TakePending()
    {
        List<(string, string)> result = [];
        if (!Directory.Exists(RequestFolder))
        {
            return result;
        }

        foreach (string file in Directory.GetFiles(RequestFolder, "*.json"))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(file));
                JsonElement root = document.RootElement;
                if (root.GetProperty("token").GetString() == Token)
                {
                    result.Add((root.GetProperty("action").GetString() ?? string.Empty,
                                root.GetProperty("path").GetString() ?? string.Empty));
                }
                else
                {
                    TrayNotifier.Log("notification request with an unknown token dropped");
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException
                or KeyNotFoundException or InvalidOperationException or UnauthorizedAccessException)
            {
                TrayNotifier.Log($"damaged notification request dropped: {ex.Message}");
            }
            try
            {
                File.Delete(file);
            }
            catch (IOException)
            {
            }
        }
        return result;
    }
}
