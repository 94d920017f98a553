/*
 * Runs Updater end to end against an HTTPS feed whose folder comes from FEED_DIR, with releases
 * published and manifests signed by feed.py, which runs under python3 over stdin and stdout. Each
 * test starts with the install root, the certificate folder and the feed's releases folder
 * deleted. Tests run one at a time because they all share these folders. The configuration tests
 * rerun this assembly as a child process, whose Main loads an altered config into a new AppDomain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the launcher's Updater against the stand-in HTTPS feed that tests/run.sh serves from
/// FEED_DIR; envelopes are signed by stubs/feed.py, whose keys the test config names.
/// </summary>
public class UpdaterTests
{
    /// <summary>
    /// Required: if FEED_DIR is unset, Path.Combine in the constructor throws.
    /// </summary>
    private static readonly string Feed = Environment.GetEnvironmentVariable("FEED_DIR");
    /// <summary>
    /// InstallGameCertificate is expected to write the certificate here; the tests read it and
    /// corrupt it at this path.
    /// </summary>
    private static readonly string CertificatePath = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "Godot", "app_userdata", "Femur", "trusted_servers", "localhost.crt");
    private readonly List<string> statuses = new List<string>();
    private readonly List<int> progress = new List<int>();

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with no installed release,
    /// no certificate and no published releases. The feed's latest.manifest is not deleted here;
    /// the next Publish replaces it.
    /// </summary>
    public UpdaterTests()
    {
        foreach (string dir in new[] { Updater.Root, Path.GetDirectoryName(CertificatePath), Path.Combine(Feed, "releases") })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>
    /// Gives the hash in the same hex form as Updater.Hex, matching what manifests carry.
    /// </summary>
    private static string Sha(string text) { using (SHA256 sha = SHA256.Create()) return Updater.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text))); }

    private static byte[] Sign(string manifest) { return FeedScript("sign", Encoding.UTF8.GetBytes(manifest)); }

    private static byte[] FeedScript(string arguments, byte[] input)
    {
        // The script path is four folders up from the test binaries, next to the stubs folder.
        return Run("python3", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/feed.py") + "\" " + arguments, input);
    }

    /// <summary>
    /// Writes all input and closes stdin before reading, so a script that reads to end of input can
    /// finish. Stdout is read to the end before WaitForExit, so a full pipe cannot stall the child.
    /// </summary>
    private static byte[] Run(string file, string arguments, byte[] input)
    {
        ProcessStartInfo start = new ProcessStartInfo(file, arguments) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        using (Process process = Process.Start(start))
        using (MemoryStream output = new MemoryStream())
        {
            process.StandardInput.BaseStream.Write(input, 0, input.Length);
            process.StandardInput.Close();
            process.StandardOutput.BaseStream.CopyTo(output);
            process.WaitForExit();
            return output.ToArray();
        }
    }

    /// <summary>Publishes a V3 release with stubs/feed.py and makes it the latest.</summary>
    private static void Publish(long number, string exe, string pck)
    {
        // Both files are rewritten in the feed folder and passed to the script with the release
        // number and format V3; the script gets empty input.
        string exeFile = Path.Combine(Feed, "game.exe"), pckFile = Path.Combine(Feed, "game.pck");
        File.WriteAllText(exeFile, exe);
        File.WriteAllText(pckFile, pck);
        FeedScript("publish \"" + Feed + "\" " + number + " V3 \"" + exeFile + "\" \"" + pckFile + "\"", new byte[0]);
    }

    /// <summary>
    /// Every status line and percentage is recorded, so tests can assert on what the user would
    /// have seen.
    /// </summary>
    private Release Update() { return Updater.Update(statuses.Add, progress.Add); }

    private static string Installed(long number, string name) { return Path.Combine(Updater.Root, "releases", number.ToString(), name); }

    [Fact]
    public void FreshInstallLandsVerifiedRelease()
    {
        Publish(1, "game one", "pack one");
        Release release = Update();
        Assert.Equal("pack one", File.ReadAllText(Installed(1, "Sternum.pck")));
        Assert.Equal(1, Updater.Installed().Number);
        Assert.True(Updater.VerifyGame(release));
        Assert.Equal(100, progress[progress.Count - 1]);
    }

    [Fact]
    public void UpdateReusesUnchangedFileAndPrunesOldRelease()
    {
        Publish(1, "game", "pack one");
        Update();
        Publish(2, "game", "pack two");
        Release release = Update();
        // Sternum.exe has the same content in releases 1 and 2, so its matching hash lets the
        // installed copy be reused instead of downloaded.
        Assert.Contains("Reusing verified Sternum.exe...", statuses);
        Assert.Contains("Downloading Sternum.pck (release 2)...", statuses);
        // Release 1 is removed once release 2 is in place, and nothing is left pending.
        Assert.False(Directory.Exists(Path.Combine(Updater.Root, "releases", "1")));
        Assert.False(release.CleanupPending);
        Assert.Equal(2, Updater.Installed().Number);
    }

    [Fact]
    public void SameReleaseRepairsDamagedFileOnly()
    {
        Publish(1, "game", "pack");
        Update();
        // Only the pack is damaged, so updating the same release must download that file alone.
        File.WriteAllText(Installed(1, "Sternum.pck"), "pick");
        // Clearing statuses keeps the first run's download messages from satisfying the checks
        // below.
        statuses.Clear();
        Release release = Update();
        Assert.DoesNotContain("Downloading Sternum.exe (release 1)...", statuses);
        Assert.Contains("Downloading Sternum.pck (release 1)...", statuses);
        Assert.True(Updater.VerifyGame(release));
        Assert.Equal(100, progress[progress.Count - 1]);
    }

    [Fact]
    public void RefusedReleasesLeaveInstalledReleaseUntouched()
    {
        Publish(2, "game", "pack");
        Update();
        Publish(1, "game", "pack");
        Assert.Throws<InvalidDataException>(() => Update()); // rollback
        Publish(2, "game", "other pack");
        Assert.Throws<InvalidDataException>(() => Update()); // conflicting content under the same number
        Publish(3, "game", "pack three");
        // Joins the first line of the published envelope with the second line of an envelope
        // signed for other content, so the two no longer belong together.
        byte[] other = Sign("STERNUM-WINDOWS-X64-V3\n4");
        byte[] envelope = File.ReadAllBytes(Path.Combine(Feed, "latest.manifest"));
        File.WriteAllBytes(Path.Combine(Feed, "latest.manifest"), Encoding.ASCII.GetBytes(
            Encoding.ASCII.GetString(envelope).Split('\n')[0] + "\n" + Encoding.ASCII.GetString(other).Split('\n')[1]));
        Assert.Equal("Release signature verification failed.", Assert.Throws<InvalidDataException>(() => Update()).Message);
        Publish(3, "game", "pack three");
        // Changing a feed file after publishing makes its download differ from the hash in the
        // signed manifest.
        File.WriteAllText(Path.Combine(Feed, "releases", "3", "Sternum.pck"), "pack thre3");
        Assert.Equal("Sternum.pck SHA-256 mismatch.", Assert.Throws<InvalidDataException>(() => Update()).Message);
        // After all four refusals, release 2 is still installed and still verifies.
        Release installed = Updater.Installed();
        Assert.Equal(2, installed.Number);
        Assert.True(Updater.VerifyGame(installed));
    }

    [Fact]
    public void GameCertificateIsWrittenOnceAndADifferentOneThrows()
    {
        Updater.InstallGameCertificate();
        // A second call with the same certificate already on disk must succeed.
        Updater.InstallGameCertificate();
        byte[] der = File.ReadAllBytes(CertificatePath);
        // Flipping the last bit makes the stored DER differ from the configured certificate, and
        // that must throw.
        der[der.Length - 1] ^= 1;
        File.WriteAllBytes(CertificatePath, der);
        Assert.Throws<InvalidDataException>(() => Updater.InstallGameCertificate());
    }

    /// <summary>
    /// A leading zero in the number is accepted (007 gives 7). V1 has no pack lines, so its
    /// PackSize is 0.
    /// </summary>
    [Theory]
    [InlineData("FEMUR-WINDOWS-X64-V1\n007\n5\n{0}", "Femur", 7, 0)]
    [InlineData("FEMUR-WINDOWS-X64-V2\n8\n5\n{0}\n3\n{0}", "Femur", 8, 3)]
    [InlineData("STERNUM-WINDOWS-X64-V3\n9\n5\n{0}\n3\n{0}", "Sternum", 9, 3)]
    public void ParseReadsEachFormat(string manifest, string baseName, long number, long packSize)
    {
        Release release = Updater.Parse(Sign(string.Format(manifest, Sha("x"))));
        Assert.Equal(baseName, release.BaseName);
        Assert.Equal(number, release.Number);
        Assert.Equal(packSize, release.PackSize);
    }

    /// <summary>
    /// Refused cases are a plus sign on the number, an uppercase hash, two sizes the parser
    /// rejects, pack lines in a V1 manifest, and a V3 pack size with no hash.
    /// </summary>
    [Theory]
    [InlineData("FEMUR-WINDOWS-X64-V1\n+1\n5\n{0}")]
    [InlineData("FEMUR-WINDOWS-X64-V1\n1\n5\n{1}")]
    [InlineData("FEMUR-WINDOWS-X64-V1\n1\n536870913\n{0}")]
    [InlineData("STERNUM-WINDOWS-X64-V3\n1\n5\n{0}\n2147483649\n{0}")]
    [InlineData("FEMUR-WINDOWS-X64-V1\n1\n5\n{0}\n3\n{0}")]
    [InlineData("STERNUM-WINDOWS-X64-V3\n1\n5\n{0}\n3")]
    public void ParseRejectsBadMetadata(string manifest)
    {
        string hash = Sha("x");
        // {0} is filled with the lowercase hash and {1} with the uppercase one.
        Assert.Throws<InvalidDataException>(() => Updater.Parse(Sign(string.Format(manifest, hash, hash.ToUpperInvariant()))));
    }

    [Fact]
    public void ParseRejectsMalformedEnvelopes()
    {
        // A line that is not base64 fails with FormatException, and a 0xff byte is rejected by the
        // text decoder.
        Assert.Throws<FormatException>(() => Updater.Parse(Encoding.ASCII.GetBytes("not base64!\nAAAA\n")));
        Assert.Throws<DecoderFallbackException>(() => Updater.Parse(new byte[] { 0x41, 0xff, 0x0a, 0x41 }));
    }

    /// <summary>
    /// Each case changes one appSettings key: a file feed, a plain HTTP feed, or a pin that does
    /// not match the server.
    /// </summary>
    [Theory]
    [InlineData("Feed", "file:///tmp/feed/", "InvalidDataException: File feeds are test-only.")]
    [InlineData("Feed", "http://localhost:8444/", "InvalidDataException: Only the configured HTTPS server is allowed.")]
    [InlineData("HttpsPin", "0000000000000000000000000000000000000000000000000000000000000000", "WebException: Error: TrustFailure")]
    public void CopyRefusesOtherFeedsAndPinMismatch(string key, string value, string expected)
    {
        string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
        XmlDocument document = new XmlDocument();
        // The test host's own config is the starting point, so every other key keeps its test
        // value.
        document.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
        document.SelectSingleNode("//add[@key='" + key + "']").Attributes["value"].Value = value;
        document.Save(config);
        // The child's stdout holds the exception type and message printed by UpdateInDomain.
        string thrown = Encoding.UTF8.GetString(Run("mono", "\"" + typeof(UpdaterTests).Assembly.Location + "\" \"" + config + "\"", new byte[0]));
        File.Delete(config);
        Assert.StartsWith(expected, thrown);
    }

    /// <summary>
    /// The child process of CopyRefusesOtherFeedsAndPinMismatch: runs Update in an AppDomain that reads
    /// the given config and prints what it threw. BaseUri is fixed once per process, and under Mono
    /// a second AppDomain that uses TLS breaks TLS for the rest of the process.
    /// </summary>
    private static void Main(string[] args)
    {
        // The new domain loads assemblies from the test folder but reads the given config file.
        AppDomain.CreateDomain("feed", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
            ConfigurationFile = args[0] }).DoCallBack(UpdateInDomain);
    }

    private static void UpdateInDomain()
    {
        // The callbacks do nothing because only the exception matters. Console.Write adds no
        // newline, and the parent compares by prefix.
        try { Updater.Update(delegate { }, delegate { }); }
        catch (Exception error) { Console.Write(error.GetType().Name + ": " + error.Message); }
    }

    [Theory]
    [InlineData(10, 5, 5, "Download exceeds permitted size.")]
    [InlineData(5, 10, 10, "Incomplete download.")]
    public void CopyStreamEnforcesLimitAndLength(int length, long limit, long expected, string message)
    {
        // CopyStream is private, so it is called through reflection, which wraps its exception in
        // TargetInvocationException. In the two cases, 10 bytes exceed a limit of 5, and 5 bytes
        // fall short of the 10 expected.
        MethodInfo copy = typeof(Updater).GetMethod("CopyStream", BindingFlags.NonPublic | BindingFlags.Static);
        TargetInvocationException error = Assert.Throws<TargetInvocationException>(() => copy.Invoke(null,
            new object[] { new MemoryStream(new byte[length]), new MemoryStream(), limit, expected, null }));
        Assert.Equal(message, Assert.IsType<InvalidDataException>(error.InnerException).Message);
    }

    [Fact]
    public void PruneLeavesUnrecognisedEntriesAndReportsSymlinkedFolder()
    {
        Publish(3, "game", "pack");
        Update();
        string releases = Path.Combine(Updater.Root, "releases"), target = Path.Combine(Updater.Root, "elsewhere");
        foreach (string dir in new[] { "007", "1", target }) Directory.CreateDirectory(Path.Combine(releases, dir));
        foreach (string file in new[] { "007/Sternum.exe", "1/Sternum.exe", "1/notes.txt", target + "/Sternum.exe" })
            File.WriteAllText(Path.Combine(releases, file), "old");
        // ln -s turns releases/2 into a link to a folder outside releases.
        Run("ln", "-s \"" + target + "\" \"" + Path.Combine(releases, "2") + "\"", new byte[0]);
        Publish(4, "game", "pack");
        Release release = Update();
        // 007 is left whole. Release 1 loses only its game file and keeps notes.txt, the link
        // target keeps its file, and CleanupPending is set.
        Assert.True(File.Exists(Path.Combine(releases, "007", "Sternum.exe")));
        Assert.True(File.Exists(Path.Combine(releases, "1", "notes.txt")));
        Assert.False(File.Exists(Path.Combine(releases, "1", "Sternum.exe")));
        Assert.True(File.Exists(Path.Combine(target, "Sternum.exe")));
        Assert.True(release.CleanupPending);
    }
}
