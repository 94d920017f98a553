/*
 * Downloads and installs a signed game release into a per-user folder. Update fetches the signed
 * manifest through Copy, and Parse checks its signature and fields before building a Release.
 * Installed re-reads the previously accepted envelope so that release numbers never go backwards.
 * EnsureFile builds each game file in a temporary part file, either copied from the old release
 * when its metadata and hash match or downloaded. It checks the SHA-256 and swaps the file in;
 * then the envelope becomes the new installed pointer and older release folders are pruned.
 * InstallGameCertificate runs separately and writes a configured certificate once, throwing if a
 * different one already exists.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

/// <summary>
/// Holds the fields of one verified manifest. Envelope keeps the raw signed bytes so Update can
/// store them as the installed pointer and Installed can verify them again later.
/// </summary>
internal sealed class Release
{
    public long Number;
    public long Size;
    public string Hash;
    public string PackHash;
    public long PackSize;
    public string BaseName;
    public string ExeName { get { return BaseName + ".exe"; } }
    public string PckName { get { return BaseName + ".pck"; } }
    /// <summary>
    /// True only for V2 and V3 manifests, because Parse leaves PackSize at 0 for V1 and requires at
    /// least 1 otherwise.
    /// </summary>
    public bool Split { get { return PackSize > 0; } }
    public byte[] Envelope;
    public bool CleanupPending;
    /// <summary>
    /// Compares every file field but not Number or Envelope. Update uses this to reject a manifest
    /// that reuses the installed number with different files. For V1 releases both PackHash values
    /// are null, so they compare equal.
    /// </summary>
    public bool SameContent(Release other)
    {
        return BaseName == other.BaseName && Size == other.Size && Hash == other.Hash &&
            PackSize == other.PackSize && PackHash == other.PackHash;
    }
    /// <summary>
    /// For example, Number 42 and "Sternum.exe" give "releases/42/Sternum.exe", which Copy resolves
    /// against the feed URI.
    /// </summary>
    public string RelativePath(string name)
    {
        return "releases/" + Number.ToString(CultureInfo.InvariantCulture) + "/" + name;
    }
}

internal static class Updater
{
    /// <summary>
    /// Parse checks sizes against these caps (512 MiB for the executable, 2 GiB for the pack), and
    /// EnsureFile passes the declared size as the download limit.
    /// </summary>
    public const long MaxGameBytes = 512L * 1024 * 1024;
    public const long MaxPackBytes = 2L * 1024 * 1024 * 1024;
    public static readonly string Root = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "FemurLauncher");
    private static readonly Uri BaseUri = new Uri(Settings.Feed);
    /// <summary>
    /// The second argument makes decoding throw on malformed UTF-8 instead of silently substituting
    /// characters, so a corrupted envelope or manifest fails Parse.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    private static string Pointer { get { return Path.Combine(Root, "installed.manifest"); } }

    /// <summary>
    /// For example, bytes 0xAB 0x01 become "AB-01" and then "ab01". Lowercase output matches the
    /// form IsHash requires, so plain string equality works.
    /// </summary>
    public static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
    private static string Hash(Stream stream)
    {
        using (SHA256 sha = SHA256.Create()) { return Hex(sha.ComputeHash(stream)); }
    }
    /// <summary>
    /// Accepts exactly 64 lowercase hex digits, the form Hex produces for a SHA-256 digest;
    /// uppercase hex is rejected.
    /// </summary>
    private static bool IsHash(string s)
    {
        if (s.Length != 64) return false;
        foreach (char c in s) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
        return true;
    }
    public static Release Parse(byte[] envelope)
    {
        // The envelope is two base64 lines: the manifest, then its signature. Trailing newlines
        // are trimmed, and each line drops a trailing carriage return so CRLF files also parse.
        if (envelope.Length > 16384) throw new InvalidDataException("Manifest is too large.");
        string text = Utf8.GetString(envelope).TrimEnd('\r', '\n');
        string[] parts = text.Split('\n');
        if (parts.Length != 2) throw new InvalidDataException("Invalid signed manifest.");
        byte[] manifest = Convert.FromBase64String(parts[0].TrimEnd('\r'));
        byte[] signature = Convert.FromBase64String(parts[1].TrimEnd('\r'));
        // The signature is checked with the configured public key before any manifest field is
        // read. PersistKeyInCsp is false so the imported key is not kept in the key container.
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24)))
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(Settings.PublicKey);
            if (!rsa.VerifyData(manifest, CryptoConfig.MapNameToOID("SHA256"), signature))
                throw new InvalidDataException("Release signature verification failed.");
        }
        // Manifest lines are: header, release number, executable size, executable hash, and for V2
        // and V3 also pack size and pack hash. V3 names the files Sternum, while V2 and the
        // four-line V1 name them Femur.
        string[] lines = Utf8.GetString(manifest).Split('\n');
        long number, size;
        long packSize = 0;
        bool current = lines.Length == 6 && lines[0] == "STERNUM-WINDOWS-X64-V3";
        bool split = current || (lines.Length == 6 && lines[0] == "FEMUR-WINDOWS-X64-V2");
        bool legacy = lines.Length == 4 && lines[0] == "FEMUR-WINDOWS-X64-V1";
        // NumberStyles.None rejects signs, whitespace and separators, so "+5" or "1,000" fail and
        // only plain digits are accepted.
        if ((!split && !legacy) || !long.TryParse(lines[1], NumberStyles.None, CultureInfo.InvariantCulture, out number) ||
            number < 1 || !long.TryParse(lines[2], NumberStyles.None, CultureInfo.InvariantCulture, out size) ||
            size < 1 || size > MaxGameBytes || !IsHash(lines[3]))
            throw new InvalidDataException("Invalid release metadata.");
        if (split &&
            (!long.TryParse(lines[4], NumberStyles.None, CultureInfo.InvariantCulture, out packSize) ||
            packSize < 1 || packSize > MaxPackBytes || !IsHash(lines[5])))
            throw new InvalidDataException("Invalid PCK metadata.");
        return new Release { Number = number, BaseName = current ? "Sternum" : "Femur", Size = size,
            Hash = lines[3], PackSize = packSize, PackHash = split ? lines[5] : null, Envelope = envelope };
    }

    /// <summary>
    /// Only HTTPS URLs with the same authority as the feed base are fetched. Redirects are disabled
    /// so a response cannot move the download elsewhere, and caching is disabled so every manifest
    /// is fetched fresh.
    /// </summary>
    private static void Copy(string relative, Stream output, long limit, long expected, Action<int> progress)
    {
        Uri target = new Uri(BaseUri, relative);
        if (target.IsFile) throw new InvalidDataException("File feeds are test-only.");
        if (target.Scheme != Uri.UriSchemeHttps || BaseUri.Scheme != Uri.UriSchemeHttps ||
            target.Authority != BaseUri.Authority)
            throw new InvalidDataException("Only the configured HTTPS server is allowed.");
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(target);
        request.AllowAutoRedirect = false;
        request.Timeout = 20000;
        request.ReadWriteTimeout = 20000;
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        // With a pin configured, the outcome depends only on the leaf certificate: it must be
        // inside its validity window and the SHA-256 of its raw bytes must equal the pin. Without
        // a pin, default validation applies.
        if (!string.IsNullOrEmpty(Settings.HttpsPin))
        {
            request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate certificate,
                X509Chain chain, SslPolicyErrors errors)
            {
                if (certificate == null) return false;
                using (X509Certificate2 cert = new X509Certificate2(certificate))
                {
                    DateTime now = DateTime.UtcNow;
                    if (now < cert.NotBefore.ToUniversalTime() || now > cert.NotAfter.ToUniversalTime()) return false;
                    using (SHA256 sha = SHA256.Create())
                        return String.Equals(Hex(sha.ComputeHash(cert.RawData)), Settings.HttpsPin, StringComparison.Ordinal);
                }
            };
        }
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        {
            // ContentLength is -1 when the server omits it, so these header checks apply only when
            // it is present. CopyStream enforces the limit and expected length while reading
            // either way.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit
                || (expected >= 0 && response.ContentLength >= 0 && response.ContentLength != expected))
                throw new InvalidDataException("Unexpected HTTP response.");
            using (Stream source = response.GetResponseStream()) CopyStream(source, output, limit, expected, progress);
        }
    }
    /// <summary>
    /// Progress fires only when the whole percentage changes; for example, with expected 1000,
    /// reaching 655 bytes reports 65. The time limit is checked only after each read returns.
    /// Passing expected -1, as the manifest download does, skips the final length check.
    /// </summary>
    private static void CopyStream(Stream input, Stream output, long limit, long expected, Action<int> progress)
    {
        byte[] buffer = new byte[65536];
        long total = 0;
        int r, last = -1;
        Stopwatch timer = Stopwatch.StartNew();
        while ((r = input.Read(buffer, 0, buffer.Length)) != 0)
        {
            if (timer.Elapsed.TotalMinutes > 60) throw new IOException("Download timed out.");
            total += r;
            if (total > limit) throw new InvalidDataException("Download exceeds permitted size.");
            output.Write(buffer, 0, r);
            if (progress != null && expected > 0)
            {
                int pct = (int)(100L * total / expected);
                if (pct != last) { last = pct; progress(pct); }
            }
        }
        if (expected >= 0 && total != expected) throw new InvalidDataException("Incomplete download.");
    }
    /// <summary>
    /// Returns null when nothing is installed. Parsing again means the stored envelope's signature
    /// is checked on every read.
    /// </summary>
    public static Release Installed()
    {
        if (!File.Exists(Pointer)) return null;
        if (new FileInfo(Pointer).Length > 16384) throw new InvalidDataException("Installed manifest is invalid.");
        return Parse(File.ReadAllBytes(Pointer));
    }
    public static string GamePath(Release release)
    {
        return Path.Combine(Root, "releases", release.Number.ToString(CultureInfo.InvariantCulture), release.ExeName);
    }
    private static string PackPath(Release release)
    {
        return Path.ChangeExtension(GamePath(release), ".pck");
    }
    /// <summary>
    /// A missing file, a reparse point or a wrong length returns false before any hashing, so a
    /// mismatched file is not read in full.
    /// </summary>
    private static bool VerifyFile(string path, long size, string hash)
    {
        if (!File.Exists(path)) return false;
        if (IsReparse(path)) return false;
        if (new FileInfo(path).Length != size) return false;
        using (FileStream stream = File.OpenRead(path)) return Hash(stream) == hash;
    }
    public static bool VerifyGame(Release release)
    {
        if (!VerifyFile(GamePath(release), release.Size, release.Hash)) return false;
        // A release without a pack counts as valid only when no pack file sits next to its
        // executable.
        if (!release.Split) return !File.Exists(PackPath(release));
        return VerifyFile(PackPath(release), release.PackSize, release.PackHash);
    }
    private static void Replace(string temporary, string target)
    {
        if (File.Exists(target)) File.Replace(temporary, target, null);
        else File.Move(temporary, target);
    }
    private static bool IsReparse(string path)
    {
        return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    }
    /// <summary>
    /// Returns false when any folder or file was skipped or could not be removed; Update stores
    /// that as CleanupPending. Only canonical decimal names below the current number qualify: "007"
    /// parses to 7 but fails the round-trip comparison and is left alone.
    /// </summary>
    private static bool PruneOldReleases(long current)
    {
        bool clean = true;
        string releases = Path.Combine(Root, "releases");
        try
        {
            if (IsReparse(Root) || IsReparse(releases)) return false;
            foreach (string dir in Directory.GetDirectories(releases))
            {
                string name = Path.GetFileName(dir);
                long number;
                if (!long.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out number) ||
                    number < 1 || number >= current || name != number.ToString(CultureInfo.InvariantCulture))
                    continue; // never follow or delete an unrecognized directory
                try
                {
                    if (IsReparse(dir)) { clean = false; continue; }
                    // Only the four known game file names are deleted, and the folder is removed
                    // only if that left it empty, so other content keeps it in place.
                    foreach (string file in new[] { "Femur.exe", "Femur.pck", "Sternum.exe", "Sternum.pck" })
                    {
                        string path = Path.Combine(dir, file);
                        if (File.Exists(path))
                        {
                            if (IsReparse(path)) { clean = false; continue; }
                            File.Delete(path);
                        }
                    }
                    if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir, false);
                }
                catch (IOException) { clean = false; }
                catch (UnauthorizedAccessException) { clean = false; }
            }
        }
        catch (IOException) { clean = false; }
        catch (UnauthorizedAccessException) { clean = false; }
        return clean;
    }
    /// <summary>
    /// Reports 100 at once when the target already matches. The GUID part name and CreateNew mean
    /// an existing file is never written into. The finally block removes the part file after any
    /// failure; after a successful Replace it no longer exists.
    /// </summary>
    private static void EnsureFile(Release remote, Release old, string name,
        long size, string hash, Action<string> status, Action<int> progress)
    {
        string target = Path.Combine(Path.GetDirectoryName(GamePath(remote)), name);
        if (VerifyFile(target, size, hash)) { progress(100); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        if (IsReparse(Root) || IsReparse(Path.Combine(Root, "releases")) ||
            IsReparse(Path.GetDirectoryName(target)) || (File.Exists(target) && IsReparse(target)))
            throw new InvalidDataException("Unexpected release path.");
        string temp = target + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            bool executable = name == remote.ExeName;
            // Only reuse a file of the same slot with matching metadata, and
            // re-verify its hash before copying it.
            string oldFile = old == null ? null : (executable ? GamePath(old) : PackPath(old));
            // A pack is reused only when the old release was split and its pack size and hash
            // match; the old file is still hashed again before copying.
            bool reusable = old != null && (executable ? (old.Size == size && old.Hash == hash)
                : (old.Split && old.PackSize == size && old.PackHash == hash));
            using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                if (reusable && VerifyFile(oldFile, size, hash))
                {
                    status("Reusing verified " + name + "...");
                    using (FileStream input = File.OpenRead(oldFile))
                        CopyStream(input, output, size, size, progress);
                }
                else
                {
                    status("Downloading " + name + " (release " + remote.Number + ")...");
                    Copy(remote.RelativePath(name), output, size, size, progress);
                }
                // Flushing to disk before verification and the swap means the checked bytes are
                // the ones that become the target.
                output.Flush(true);
            }
            status("Verifying " + name + "...");
            if (!VerifyFile(temp, size, hash))
                throw new InvalidDataException(name + " SHA-256 mismatch.");
            Replace(temp, target);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    /// <summary>
    /// The pointer is written only after every file is ensured and the whole release passes
    /// VerifyGame, so it always names a release whose files were checked. Pruning runs last and
    /// cannot undo the switch.
    /// </summary>
    public static Release Update(Action<string> status, Action<int> progress)
    {
        Directory.CreateDirectory(Root);
        status("Checking signed release...");
        Release remote;
        using (MemoryStream manifest = new MemoryStream())
        {
            Copy("latest.manifest", manifest, 16384, -1, null);
            remote = Parse(manifest.ToArray());
        }
        Release current = Installed();
        // For example, installed 7 with remote 6 is a rollback. Remote 7 with different files is a
        // conflict. Remote 7 with the same files passes and simply re-verifies them.
        if (current != null && (remote.Number < current.Number ||
            (remote.Number == current.Number && !remote.SameContent(current))))
            throw new InvalidDataException("Release rollback or conflicting release number rejected.");
        // Each file's share of the bar is weighted by size. With Size 100, PackSize 300 and total
        // 400, the executable at 50% reports 50*100/400 = 12, and the pack at 50% reports
        // (10000+15000)/400 = 62. For a V1 release total equals Size, so the percentage passes
        // through unchanged.
        long total = remote.Size + remote.PackSize;
        EnsureFile(remote, current, remote.ExeName, remote.Size, remote.Hash, status,
            delegate(int pct) { progress((int)(pct * remote.Size / total)); });
        if (remote.Split)
            EnsureFile(remote, current, remote.PckName, remote.PackSize, remote.PackHash, status,
                delegate(int pct) { progress((int)((100L * remote.Size + pct * remote.PackSize) / total)); });
        if (!VerifyGame(remote)) throw new InvalidDataException("Installed release verification failed.");
        string temp = Pointer + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            File.WriteAllBytes(temp, remote.Envelope);
            Replace(temp, Pointer);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        status("Cleaning up old game versions...");
        remote.CleanupPending = !PruneOldReleases(remote.Number);
        progress(100);
        return remote;
    }

    /// <summary>
    /// The certificate goes into a per-user roaming folder under a file named after GameHost. An
    /// existing file is compared by raw certificate bytes and any difference throws. CreateNew
    /// makes a file that appears between the check and the write raise an IOException instead of
    /// being overwritten.
    /// </summary>
    public static void InstallGameCertificate()
    {
        if (string.IsNullOrEmpty(Settings.GameCertificate)) return;
        byte[] bytes = Convert.FromBase64String(Settings.GameCertificate);
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Godot", "app_userdata", "Femur", "trusted_servers");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, Settings.GameHost + ".crt");
        if (File.Exists(path))
        {
            using (X509Certificate2 existing = new X509Certificate2(File.ReadAllBytes(path)))
            using (X509Certificate2 expected = new X509Certificate2(bytes))
            {
                if (Hex(existing.RawData) != Hex(expected.RawData))
                    throw new InvalidDataException("Existing game certificate differs. Contact the administrator.");
            }
        }
        else using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            stream.Write(bytes, 0, bytes.Length);
    }
}
