/*
 * Checks a JSON manifest for a newer version of the running app, downloads the archive it names
 * and applies it with a helper script. The manifest is fetched over HTTPS and its version compared
 * with the entry assembly's version. The archive is streamed into a temporary file and kept only
 * if its SHA-256 digest matches the manifest and its ECDSA signature verifies against the embedded
 * public key. It is then renamed to a versioned zip path. Applying it extracts the zip into a
 * staging folder under local app data and starts a hidden PowerShell script. The script waits for
 * this process to exit, copies the staged files over the install folder and relaunches the
 * executable, so the caller must call the methods in that order and then exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalveBex.Updater
{
    /// <summary>
    /// Property names match JSON keys by default System.Text.Json rules, which are case-sensitive;
    /// keys missing from the JSON keep the initializers, so a manifest without Version reads as
    /// "1.0.0".
    /// </summary>
    public class UpdateManifest
    {
        public string Version { get; set; } = "1.0.0";
        public string ReleaseNotes { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string Sha256Hash { get; set; } = string.Empty;
        public string SignatureBase64 { get; set; } = string.Empty;
        public DateTime PublishDateUtc { get; set; }
    }

    /// <summary>
    /// A non-null ErrorMessage marks a failed check, in which case IsUpdateAvailable stays false.
    /// </summary>
    public class UpdateCheckResult
    {
        public bool IsUpdateAvailable { get; set; }
        public string CurrentVersion { get; set; } = "1.0.0";
        public UpdateManifest? LatestManifest { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class UpdateManager
    {
        public const string DefaultManifestUrl = "https://updates.example/zalvebex/manifest.json";
        /// <summary>
        /// Base64 of a DER SubjectPublicKeyInfo, the form ImportSubjectPublicKeyInfo expects; every
        /// downloaded archive is checked against this one key.
        /// </summary>
        public const string OfficialPublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAElhgicX6/xbhaD4yFN8vxjtQGDeSTfigRaIvLEJ7K0CI0b09Hd9a9+aYy+CSl/E1pLVlWc0xTdCUxzKM+ATfdXA==";

        public static string GetCurrentAppVersion()
        {
            var ver = Assembly.GetEntryAssembly()?.GetName().Version;
            if (ver != null)
            {
                return $"{ver.Major}.{ver.Minor}.{Math.Max(0, ver.Build)}";
            }
            return "1.0.1";
        }

        public static bool VerifySignature(byte[] data, string signatureBase64, string publicKeyBase64)
        {
            // Empty or null input is rejected before any key handling.
            if (data == null || data.Length == 0) return false;
            if (string.IsNullOrWhiteSpace(signatureBase64) || string.IsNullOrWhiteSpace(publicKeyBase64)) return false;

            // Malformed base64, an unusable key or a wrong key type all throw inside this block
            // and come back as false, so callers only ever see true or false.
            try
            {
                byte[] signature = Convert.FromBase64String(signatureBase64);
                byte[] publicKey = Convert.FromBase64String(publicKeyBase64);
                using (var ecdsa = ECDsa.Create())
                {
                    ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
                    // This overload expects the signature as raw r||s (IEEE P1363) over a SHA-256
                    // hash of the data; a DER-encoded signature does not verify.
                    return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool VerifyFileHash(string filePath, string expectedSha256)
        {
            // A missing file gives false; read errors while hashing are not caught here and reach
            // the caller.
            if (!File.Exists(filePath) || string.IsNullOrWhiteSpace(expectedSha256)) return false;
            using (var sha256 = SHA256.Create())
            using (var fs = File.OpenRead(filePath))
            {
                byte[] hash = sha256.ComputeHash(fs);
                string actual = Convert.ToHexString(hash).ToLowerInvariant();
                // The expected value is trimmed and compared without regard to case, so " AB12… "
                // matches the lowercase hex "ab12…".
                return string.Equals(actual, expectedSha256.Trim().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase);
            }
        }

        public static bool IsNewerVersion(string currentVersion, string targetVersion)
        {
            // A leading 'v' is stripped, and comparison is numeric per component, so "v1.10" is
            // newer than "1.2"; "1.2.0" also counts as newer than "1.2" because a missing build
            // component is -1.
            if (Version.TryParse(currentVersion.TrimStart('v'), out var curr) &&
                Version.TryParse(targetVersion.TrimStart('v'), out var target))
            {
                return target > curr;
            }
            // If either string fails to parse, the answer is false, so a malformed manifest
            // version never offers an update.
            return false;
        }

        public static async Task<UpdateCheckResult> CheckForUpdatesAsync(string manifestUrl, string currentVersion, HttpClient? client = null)
        {
            var result = new UpdateCheckResult { CurrentVersion = currentVersion };
            // Relative or non-HTTPS URLs are refused before any request is made.
            if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                result.ErrorMessage = "Update manifest URL must use HTTPS.";
                return result;
            }

            // A caller-supplied client keeps its own timeout; otherwise a new client with a
            // 15-second timeout is created.
            client ??= new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            try
            {
                string json = await client.GetStringAsync(uri);
                var manifest = JsonSerializer.Deserialize<UpdateManifest>(json);
                // Deserialize returns null when the body is the JSON literal null.
                if (manifest == null)
                {
                    result.ErrorMessage = "Failed to parse update manifest.";
                    return result;
                }

                result.LatestManifest = manifest;
                result.IsUpdateAvailable = IsNewerVersion(currentVersion, manifest.Version);
                return result;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        public static async Task<(bool success, string? filePath, string? error)> DownloadAndVerifyAsync(
            UpdateManifest manifest, string destinationDirectory, HttpClient? client = null, CancellationToken cancellationToken = default)
        {
            if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                return (false, null, "Download URL must use HTTPS.");
            }

            if (string.IsNullOrWhiteSpace(manifest.Sha256Hash))
            {
                return (false, null, "Manifest is missing a SHA-256 checksum.");
            }

            Directory.CreateDirectory(destinationDirectory);
            // A GUID name keeps parallel or leftover downloads from colliding; the file keeps this
            // name until both checks pass.
            string tempPath = Path.Combine(destinationDirectory, $"ZalveBex-update-{Guid.NewGuid():N}.tmp");
            string finalPath = Path.Combine(destinationDirectory, $"ZalveBex-{manifest.Version}-win-x64-portable.zip");

            client ??= new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            try
            {
                // ResponseHeadersRead lets the body be copied to disk as it arrives instead of
                // being buffered in memory first.
                using (var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    response.EnsureSuccessStatusCode();
                    using (var netStream = await response.Content.ReadAsStreamAsync(cancellationToken))
                    using (var fileStream = File.Create(tempPath))
                    {
                        await netStream.CopyToAsync(fileStream, cancellationToken);
                    }
                }

                // 1. Verify SHA-256
                if (!VerifyFileHash(tempPath, manifest.Sha256Hash))
                {
                    File.Delete(tempPath);
                    return (false, null, "SHA-256 verification failed. The downloaded file may be corrupted or tampered with.");
                }

                // 2. Verify Cryptographic Signature
                if (string.IsNullOrWhiteSpace(manifest.SignatureBase64))
                {
                    File.Delete(tempPath);
                    return (false, null, "Update manifest is not signed (missing SignatureBase64).");
                }

                // The file is read back fully into memory because VerifySignature works on a byte
                // array.
                byte[] fileBytes = await File.ReadAllBytesAsync(tempPath, cancellationToken);
                if (!VerifySignature(fileBytes, manifest.SignatureBase64, OfficialPublicKeyBase64))
                {
                    File.Delete(tempPath);
                    return (false, null, "Cryptographic signature verification failed.");
                }

                // File.Move here does not overwrite, so an earlier download of the same version is
                // removed first.
                if (File.Exists(finalPath)) File.Delete(finalPath);
                File.Move(tempPath, finalPath);
                return (true, finalPath, null);
            }
            catch (Exception ex)
            {
                // On cancellation or any error the temporary file is removed, and no file is left
                // at finalPath by this attempt.
                if (File.Exists(tempPath)) File.Delete(tempPath);
                return (false, null, ex.Message);
            }
        }

        public static (bool success, string? error) ApplyPortableUpdateAndRestart(string verifiedZipPath, string targetDirectory, string executablePath)
        {
            try
            {
                if (!File.Exists(verifiedZipPath)) return (false, "Verified update archive not found.");

                string updateWorkDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalveBex", "updates");
                string stagingDir = Path.Combine(updateWorkDir, "staging");
                // Clearing staging keeps files from an earlier extraction from being copied into
                // the install folder.
                if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, true);
                Directory.CreateDirectory(stagingDir);

                ZipFile.ExtractToDirectory(verifiedZipPath, stagingDir, true);

                string scriptPath = Path.Combine(updateWorkDir, "apply-update.ps1");
                // The script waits on this PID so the install folder is written only after this
                // process has exited or the wait has timed out.
                int currentPid = Environment.ProcessId;
                // Braces are doubled for the interpolated string. The script waits up to 15
                // seconds and then copies even if the process is still running. It pauses 400 ms,
                // copies recursively with overwrite, deletes staging and starts the executable.
                string script = $@"
param([int]$TargetPid, [string]$Staging, [string]$Dest, [string]$Exe)
try {{ Wait-Process -Id $TargetPid -Timeout 15 -ErrorAction SilentlyContinue }} catch {{}}
Start-Sleep -Milliseconds 400
Copy-Item -Path ""$Staging\*"" -Destination $Dest -Recurse -Force
Remove-Item -Path $Staging -Recurse -Force -ErrorAction SilentlyContinue
Start-Process -FilePath $Exe
";
                // The script file is rewritten on every update.
                File.WriteAllText(scriptPath, script);

                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // ArgumentList quotes each item separately, so paths with spaces reach the
                // script's named parameters intact; Bypass lets the script file written above run
                // whatever the machine's execution policy.
                psi.ArgumentList.Add("-NoProfile");
                psi.ArgumentList.Add("-ExecutionPolicy");
                psi.ArgumentList.Add("Bypass");
                psi.ArgumentList.Add("-File");
                psi.ArgumentList.Add(scriptPath);
                psi.ArgumentList.Add("-TargetPid");
                psi.ArgumentList.Add(currentPid.ToString());
                psi.ArgumentList.Add("-Staging");
                psi.ArgumentList.Add(stagingDir);
                psi.ArgumentList.Add("-Dest");
                psi.ArgumentList.Add(targetDirectory);
                psi.ArgumentList.Add("-Exe");
                psi.ArgumentList.Add(executablePath);

                // The process is not awaited; success means only that PowerShell was started, and
                // the caller should then exit so the copy can proceed.
                Process.Start(psi);
                return (true, null);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }
}
