/*
 * Tests how the client updater compares an installed PatchManifest with a target one.
 * PatchPlan.Compute returns the files to fetch, their packed download size and the target, or null
 * when the target is malformed or patching would cost more than 80 % of a full download.
 * IsSafePath and IsSha256 are tested separately, along with the JSON form of a manifest and the
 * per-platform download path built by ClientRelease.
 */
using Brimetia.Shared.Client;
using Brimetia.Shared.Net;

namespace Brimetia.Tests.Shared;

public class PatchTests
{
    /// <summary>
    /// Three distinct 64-character strings with the shape of SHA-256 hex digests, so they pass the
    /// hash check.
    /// </summary>
    static readonly string A = new('a', 64), B = new('b', 64), C = new('c', 64);

    /// <summary>
    /// Every manifest built here has code 2, name "v2" and format 1. PatchFile takes path, hash,
    /// size and packed size.
    /// </summary>
    static PatchManifest M(params PatchFile[] files) => new(2, "v2", 1, files);

    [Fact]
    public void Compute_lists_missing_and_changed_files()
    {
        var installed = M(new("data/a.bin", A, 10, 100), new("data/b.bin", B, 10, 100));
        var target = M(new("data/a.bin", A, 10, 500), new("data/b.bin", C, 10, 200), new("new/c.bin", C, 10, 300));
        // a.bin keeps its hash and is skipped even though its packed size changed. b.bin differs
        // by hash and c.bin is new, so DownloadBytes is 200 + 300 = 500 out of a full 1000, under
        // the 80 % limit.
        var plan = PatchPlan.Compute(installed, target)!;
        Assert.Equal(["data/b.bin", "new/c.bin"], plan.Files.Select(f => f.Path));
        Assert.Equal(500, plan.DownloadBytes);
        Assert.Same(target, plan.Target);
    }

    [Fact]
    public void Compute_matches_paths_and_hashes_ignoring_case()
    {
        // Only the letter case of path and hash differs from the target, so the installed file
        // counts as current and only "b" is planned.
        var installed = M(new PatchFile("Data/A.bin", A.ToUpperInvariant(), 1, 1));
        var plan = PatchPlan.Compute(installed, M(new("data/a.bin", A, 1, 1), new("b", B, 1, 4)))!;
        Assert.Equal(["b"], plan.Files.Select(f => f.Path));
    }

    [Fact]
    public void Compute_takes_every_file_when_nothing_is_listed_as_installed()
    {
        // Packed size 0, so the 80 % rule cannot decide.
        var plan = PatchPlan.Compute(new PatchManifest(1, "v1", 1, null!), M(new("a", A, 1, 0), new("b", B, 1, 0)))!;
        // A null installed file list counts as nothing installed rather than causing an error.
        Assert.Equal(2, plan.Files.Count);
    }

    [Theory]
    [InlineData(800, 200, true)]  // exactly 80 % of the full size still patches
    [InlineData(801, 199, false)] // above: the full installer
    public void Compute_gives_up_above_80_percent_of_the_full_download(long changed, long same, bool planned)
    {
        // The full download is changed + same = 1000 and only "a" changes hash. 800 / 1000 is
        // exactly 80 % and still gives a plan; 801 does not.
        var installed = M(new("a", A, 1, changed), new("b", B, 1, same));
        var plan = PatchPlan.Compute(installed, M(new("a", C, 1, changed), new("b", B, 1, same)));
        Assert.Equal(planned, plan != null);
    }

    [Theory]
    [InlineData(2, "a", "ok", 1)]     // unknown format
    [InlineData(1, "../a", "ok", 1)]  // unsafe path
    [InlineData(1, "a", "bad", 1)]    // malformed sha
    [InlineData(1, "a", "ok", -1)]    // negative size
    public void Compute_refuses_an_untrustworthy_target(int format, string path, string sha, long size)
    {
        // Each row breaks one field of the first entry, and the sha "ok" is replaced by the valid
        // hash A.
        var target = new PatchManifest(2, "v2", format, [new(path, sha == "ok" ? A : sha, size, 1), new("z", B, 1, 100)]);
        // Everything else is installed, so only the bad entry can refuse the plan.
        Assert.Null(PatchPlan.Compute(M(new("a", A, 1, 1), new("z", B, 1, 100)), target));
    }

    [Fact]
    public void Compute_refuses_a_target_without_files() => Assert.Null(PatchPlan.Compute(M(), M()));

    /// <summary>
    /// Safe paths are relative and slash-separated, with non-empty segments other than "." and
    /// "..". Rooted paths, backslashes, drive prefixes and blank names are refused.
    /// </summary>
    [Theory]
    [InlineData("a/b/c.pck", true)]
    [InlineData("/etc/passwd", false)]
    [InlineData("a\\b", false)]
    [InlineData("C:x", false)]
    [InlineData("a/../b", false)]
    [InlineData("./a", false)]
    [InlineData("a//b", false)]
    [InlineData(" ", false)]
    public void IsSafePath_keeps_paths_inside_the_install(string path, bool safe) => Assert.Equal(safe, PatchPlan.IsSafePath(path));

    /// <summary>
    /// Upper- and lower-case hex are both accepted. The length must be exactly 64, and null is
    /// refused.
    /// </summary>
    [Theory]
    [InlineData("ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789", true)]
    [InlineData("abcdef0123456789abcdef0123456789abcdef0123456789abcdef012345678", false)]  // 63
    [InlineData("gbcdef0123456789abcdef0123456789abcdef0123456789abcdef0123456789", false)] // not hex
    [InlineData(null, false)]
    public void IsSha256_wants_64_hex_digits(string? sha, bool ok) => Assert.Equal(ok, PatchPlan.IsSha256(sha));

    [Fact]
    public void Manifest_json_round_trips_and_bad_json_reads_as_null()
    {
        var m = M(new PatchFile("a/b", A, 12, 7));
        // The JSON round trip keeps code, name, format and each file entry equal.
        var back = PatchManifest.Parse(m.ToJson())!;
        Assert.Equal((2, "v2", 1), (back.Code, back.Name, back.Format));
        Assert.Equal(m.Files[0], back.Files[0]);
        // Property names match without regard to case, as "FILES" shows, and malformed JSON gives
        // null instead of an exception.
        Assert.Equal(3, PatchManifest.Parse("""{"Code":3,"FILES":[]}""")!.Code);
        Assert.Null(PatchManifest.Parse("{not json"));
    }

    /// <summary>
    /// Platform names match exactly in lower case. The release code 7 goes into the query string,
    /// and other platforms give null.
    /// </summary>
    [Theory]
    [InlineData("android", "download/chaosward.apk?v=7")]
    [InlineData("windows", "download/chaosward-windows.zip?v=7")]
    [InlineData("Android", null)]
    [InlineData("linux", null)]
    public void DownloadPath_names_the_current_file_per_platform(string platform, string? path) =>
        Assert.Equal(path, new ClientRelease(7, "1.7").DownloadPath(platform));
}
