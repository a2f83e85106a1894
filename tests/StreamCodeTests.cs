/*
 * Tests stream-code decoding in both standard and URL-safe unpadded Base64, and its rejection of
 * input that is not a code. They also test that ConfigManager saves a code, reloads it in a new
 * instance, falls back to defaults when the file is missing, and turns an undecodable code into
 * null.
 */
using System;
using System.IO;
using System.Text;
using VelneNia.Services;
using Xunit;

namespace VelneNia.Tests;

public class StreamCodeTests
{
    private const string Json = "{\"host\":\"live.example.com\",\"port\":443,\"id\":\"room-7\",\"token\":\"t>k?\"}";
    /// <summary>
    /// The code is built from the JSON at run time, so the expected field values stay readable.
    /// </summary>
    private static readonly string Code = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json));

    [Fact]
    public void DecodesAllFourFields()
    {
        Assert.True(StreamCodeDecoder.TryDecode(Code, out var info));
        Assert.Equal("live.example.com", info.Host);
        Assert.Equal(443, info.Port);
        Assert.Equal("room-7", info.ID);
        Assert.Equal("t>k?", info.Token);
    }

    [Fact]
    public void DecodesTheUrlSafeUnpaddedForm()
    {
        var urlSafe = Code.TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // This check makes sure the rewrite actually changed the string. Otherwise the test would
        // only repeat the standard-form case.
        Assert.NotEqual(Code, urlSafe);
        Assert.True(StreamCodeDecoder.TryDecode(urlSafe, out var info));
        Assert.Equal("t>k?", info.Token);
    }

    [Theory]
    [InlineData("not base64!")]
    [InlineData("WzEsMiwzXQ==")]  // [1,2,3]
    [InlineData("aGVsbG8=")]      // hello
    public void RejectsWhatIsNotACode(string code)
    {
        // The first input fails at Base64 decoding with a FormatException. The other two decode to
        // bytes but not to a StreamInfo object, so they fail with a JsonException. TryDecode
        // catches both.
        Assert.False(StreamCodeDecoder.TryDecode(code, out _));
    }

    [Fact]
    public void SavedCodeIsLoadedByTheNextRun()
    {
        // Each run uses its own new directory, so Save has to create it, and the cleanup deletes
        // only this test's files.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "config.json");
        try
        {
            // SetStreamCode saves at once. A second ConfigManager on the same path stands in for
            // the next start of the app.
            new ConfigManager(path).SetStreamCode(Code);

            var next = new ConfigManager(path);
            next.Load();
            Assert.True(next.HasStreamCode);
            Assert.Equal("room-7", next.DecodeStreamCode()?.ID);
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, true);
        }
    }

    [Fact]
    public void NoFileGivesTheDefaults()
    {
        // The file never exists, so Load leaves the built-in defaults in place.
        var config = new ConfigManager(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json"));
        config.Load();
        Assert.False(config.HasStreamCode);
        Assert.Equal("8888", config.Config.WhipPort);
        Assert.Equal("127.0.0.1:8888", config.Config.Listen);
        Assert.Null(config.DecodeStreamCode());
    }

    [Fact]
    public void UndecodableCodeDecodesToNull()
    {
        var config = new ConfigManager(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json"));
        // Config is changed without Load or Save, so no file is touched. DecodeStreamCode returns
        // null because TryDecode reports failure.
        config.Config.StreamCode = "not base64!";
        Assert.Null(config.DecodeStreamCode());
    }
}
