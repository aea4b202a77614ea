/*
 * Exercises both upload handlers end to end through the shared Site: chunked writes at positions,
 * per-file answers, cancelling, overwrite refusal, empty names and where files may be written.
 * Each test gets its own unique name and writes into a folder of that name under each web
 * application. Folder creates this folder on demand, and Dispose deletes it for both handlers
 * after every test. Upload adds the file name, physical target folder and position fields to a
 * single-file post, then any extra fields.
 */
namespace BackEnd.Tests;

/// <summary>
/// The fixture shares one Site across this class's tests, while xUnit builds a new instance, and so
/// a new name, for each test.
/// </summary>
public sealed class UploadTests : IClassFixture<Site>, IDisposable
{
    private const string Example = "example/SampleUploadHandler.ashx";

    private const string Aldatix = "aldatix/UploadHandler.ashx";

    private readonly Site site;

    private readonly string name = "test-" + Guid.NewGuid().ToString("N");

    public UploadTests(Site site)
    {
        this.site = site;
    }

    public void Dispose()
    {
        // Folder creates the directory if missing, so deleting both never throws even when a test
        // used only one handler.
        Directory.Delete(Folder(Example), true);
        Directory.Delete(Folder(Aldatix), true);
    }

    [Fact]
    public void ChunksAreWrittenAtTheirPositions()
    {
        // A chunk above nginx's default 1 MB body limit, within ASP.NET's 4 MB.
        string chunk = new string('x', 2 << 20);
        // 2 << 20 is 2,097,152 ASCII characters, so 2 MB of body; the first chunk starts at
        // position 0 and flags a new file.
        var first = Upload(Example, "a.txt", 0, chunk, ("RadUAG_newFileRequest", "True"));
        Assert.Equal("true", first["0_RadUAG_success"]);
        // The second chunk's position is 2,097,152, the first chunk's length, so it must land
        // right after it for the content check to pass.
        var last = Upload(Example, "a.txt", chunk.Length, "world", ("RadUAG_finalFileRequest", "True"));
        Assert.Equal(chunk + "world", Read(Example, "a.txt"));
        Assert.Equal("a.txt", last["0_RadUAG_fileName"]);
        Assert.Equal("", last["0_RadUAG_associatedData"]);
    }

    [Fact]
    public void FilesOfOneRequestAreAnsweredPerFileId()
    {
        // Built by hand because each file needs its own fields, prefixed by its index 0 or 1,
        // matching the file names Post gives the parts.
        var answer = site.Post(Example, ["first", "second"], ("RadUAG_targetPhysicalFolder", Folder(Example)),
            ("0_RadUAG_fileName", "a.txt"), ("0_RadUAG_position", "0"), ("1_RadUAG_fileName", "b.txt"), ("1_RadUAG_position", "0"));
        Assert.Equal("first", Read(Example, "a.txt"));
        Assert.Equal("second", Read(Example, "b.txt"));
        Assert.Equal("true", answer["0_RadUAG_success"]);
        Assert.Equal("true", answer["1_RadUAG_success"]);
    }

    [Fact]
    public void CancelRemovesThePartlyUploadedFile()
    {
        Upload(Example, "a.txt", 0, "part", ("RadUAG_newFileRequest", "True"));
        // The cancel request carries no file part, so its answer keys have no index prefix.
        var answer = site.Post(Example, [], ("RadUAG_fileName", "a.txt"), ("RadUAG_targetPhysicalFolder", Folder(Example)), ("RadUAG_cancel", "True"));
        Assert.Equal("true", answer["RadUAG_success"]);
        Assert.False(File.Exists(Path.Combine(Folder(Example), "a.txt")));
    }

    [Fact]
    public void AldatixHandlerSavesTheFile()
    {
        var answer = Upload(Aldatix, "a.txt", 0, "data", ("MyParameter", "value"), ("RadUAG_finalFileRequest", "True"));
        Assert.Equal("data", Read(Aldatix, "a.txt"));
        Assert.Equal("a.txt", answer["0_RadUAG_fileName"]);
    }

    [Fact]
    public void AldatixHandlerReportsAFailedSave()
    {
        // The target is a subfolder that is never created, and the handler is expected to report
        // the failed save as false.
        var answer = site.Post(Aldatix, ["data"], ("RadUAG_fileName", "a.txt"), ("RadUAG_targetPhysicalFolder", Path.Combine(Folder(Aldatix), "missing")), ("RadUAG_position", "0"));
        Assert.Equal("false", answer["0_RadUAG_success"]);
    }

    [Fact]
    public void ExistingFileIsReplacedOnlyWhenOverwriteIsAsked()
    {
        // The existing file is written straight to disk, not uploaded.
        File.WriteAllText(Path.Combine(Folder(Example), "a.txt"), "old content");
        var refused = Upload(Example, "a.txt", 0, "new", ("RadUAG_newFileRequest", "True"));
        Assert.Equal("false", refused["0_RadUAG_success"]);
        Assert.Contains("File already exists", refused["0_RadUAG_message"]);
        Assert.Equal("old content", Read(Example, "a.txt"));

        // The same request with the overwrite flag added must replace the old content.
        Upload(Example, "a.txt", 0, "new", ("RadUAG_newFileRequest", "True"), ("RadUAG_overwriteExistingFiles", "True"));
        Assert.Equal("new", Read(Example, "a.txt"));
    }

    [Fact]
    public void EmptyFileNameIsRefused()
    {
        // Although one file part is sent, the refusal comes back under unprefixed keys.
        var answer = Upload(Example, "", 0, "data");
        Assert.Equal("false", answer["RadUAG_success"]);
        Assert.Equal("Empty file name", answer["RadUAG_message"]);
    }

    [Fact]
    public void TargetFoldersAreKeptInsideTheApplication()
    {
        // Called only to create the test folder, so the relative target folder below names a
        // folder that already exists.
        Folder(Example);
        // The relative target folder, the test's name, is expected to resolve inside the example
        // application to the same folder Read looks in.
        site.Post(Example, ["data"], ("RadUAG_fileName", "a.txt"), ("RadUAG_targetFolder", name), ("RadUAG_position", "0"));
        Assert.Equal("data", Read(Example, "a.txt"));

        // Climbing two levels up leaves the application and must be refused.
        var outside = site.Post(Example, ["data"], ("RadUAG_fileName", "a.txt"), ("RadUAG_targetFolder", "../.."), ("RadUAG_position", "0"));
        Assert.Equal("false", outside["0_RadUAG_success"]);
        Assert.Contains("Error finding target folder", outside["0_RadUAG_message"]);

        // The unique name as file name keeps the temp-folder check from matching a file left by
        // anything else.
        var physical = site.Post(Example, ["data"], ("RadUAG_fileName", name), ("RadUAG_targetPhysicalFolder", Path.GetTempPath()), ("RadUAG_position", "0"));
        Assert.Equal("false", physical["0_RadUAG_success"]);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), name)));
    }

    private Dictionary<string, string> Upload(string handler, string fileName, long position, string content, params (string, string)[] fields)
    {
        // Extra fields are spread after the three standard ones, so the request carries them in
        // that order.
        return site.Post(handler, [content], [("RadUAG_fileName", fileName), ("RadUAG_targetPhysicalFolder", Folder(handler)), ("RadUAG_position", position.ToString()), .. fields]);
    }

    private string Read(string handler, string fileName)
    {
        return File.ReadAllText(Path.Combine(Folder(handler), fileName));
    }

    // The test's own folder inside the handler's web application.
    private string Folder(string handler)
    {
        // Only the Aldatix handler maps to its own application; any other handler string maps to
        // the example application. CreateDirectory returns an existing folder unchanged.
        return Directory.CreateDirectory(Path.Combine(Site.Root, handler == Aldatix ? "Aldatix.UploadFileButton.Web" : "341147_UploadExample.Web", name)).FullName;
    }
}
