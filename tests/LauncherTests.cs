/*
 * Checks that Settings persists to settings.json in DataDir, that Updater accepts only suitable
 * versions and refuses a download whose hash does not match, that HardwareId has a fixed format
 * and stays the same, and that the built VexStub started under mono passes its arguments and
 * working folder on. All files land in the temp folders that FakeServer set in AppConfig.
 */
using System.Diagnostics;
using System.Text.Json;
using NorleTro.Services;

namespace NorleTro.Tests;

/// <summary>Settings, self-update, hardware id and the stub.</summary>
public class LauncherTests
{
    [Fact]
    public void Settings_keep_a_local_key_and_save_a_changed_option()
    {
        var file = Path.Combine(AppConfig.DataDir, "settings.json");
        // Saved re-reads the file on each call, so the assertions see what is on disk and not only
        // what is in memory.
        JsonElement Saved() => JsonDocument.Parse(File.ReadAllText(file)).RootElement;

        // The key is 32 lowercase hex characters and is already written to the file when it is
        // first read through Settings.Current.
        Assert.Matches("^[0-9a-f]{32}$", Settings.Current.LocalKey);
        Assert.Equal(Settings.Current.LocalKey, Saved().GetProperty("LocalKey").GetString());

        Settings.Current.HideAfterConnect = false;
        Settings.Current.Save();
        Assert.False(Saved().GetProperty("HideAfterConnect").GetBoolean());
        // Settings.Current is shared with other tests, so the option is set back to true after the
        // check.
        Settings.Current.HideAfterConnect = true;
        Settings.Current.Save();
    }

    [Fact]
    public async Task Update_check_takes_only_a_newer_version_with_an_https_address()
    {
        // A newer version with an https address is accepted.
        FakeServer.Serve(r => r.Path == "/update/version.json" ? (200, """{ "version": "1.2.0", "url": "https://dl.example/setup.exe" }""") : (404, ""));
        Assert.Equal("1.2.0", (await Updater.CheckAsync())?.Version);

        FakeServer.Serve(_ => (200, """{ "version": "1.1.0", "url": "https://dl.example/setup.exe" }"""));
        // A reply with version 1.1.0 is refused.
        Assert.Null(await Updater.CheckAsync());

        FakeServer.Serve(_ => (200, """{ "version": "1.2.0", "url": "http://dl.example/setup.exe" }"""));
        // The same version over plain http is refused too.
        Assert.Null(await Updater.CheckAsync());
    }

    [Fact]
    public async Task Update_with_bytes_that_do_not_match_is_refused_and_removed()
    {
        FakeServer.Serve(_ => (200, "not the installer"));
        // The declared Sha256 does not match the served text "not the installer".
        var info = new UpdateInfo { Version = "9.9.9", Url = FakeServer.Url + "/update/setup.exe", Sha256 = new string('0', 64) };

        var ex = await Assert.ThrowsAsync<Exception>(() => Updater.InstallAsync(info, null));

        Assert.Equal("A letöltött frissítés sérült.", ex.Message);
        Assert.Contains(FakeServer.Requests, r => r.Path == "/update/setup.exe");
        // No file with the version in its name is left in the dorneVia_update temp folder after
        // the refusal.
        Assert.Empty(Directory.GetFiles(Path.Combine(Path.GetTempPath(), "dorneVia_update"), "*9.9.9*"));
    }

    [Fact]
    public void Hardware_id_is_64_lowercase_hex_and_stable()
    {
        var id = HardwareId.Get();

        // The id is 64 lowercase hex characters and is the same on a second call.
        Assert.Matches("^[0-9a-f]{64}$", id);
        Assert.Equal(id, HardwareId.Get());
    }

    [Fact]
    public void Stub_starts_the_launcher_in_program_with_its_arguments()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "NorleTro.slnx"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        // Takes the first VexStub.exe found under bin, in any build configuration.
        var built = Directory.GetFiles(Path.Combine(root, "src", "VexStub", "bin"), "VexStub.exe", SearchOption.AllDirectories).First();
        var dir = Directory.CreateTempSubdirectory("vexstub-").FullName;
        var stub = Path.Combine(dir, "VexStub.exe");
        File.Copy(built, stub);
        var program = Directory.CreateDirectory(Path.Combine(dir, "program")).FullName;
        var launcher = Path.Combine(program, "vexRPG Launcher.exe");
        var output = Path.Combine(dir, "started.txt");
        // The fake launcher is a shell script that writes its working folder and then each
        // argument, one per line, to a .tmp file and renames it, so the poll below never reads a
        // half-written file.
        File.WriteAllText(launcher, $"#!/bin/sh\nprintf '%s\\n' \"$PWD\" \"$@\" > \"{output}.tmp\" && mv \"{output}.tmp\" \"{output}\"\n");
        // The script must be executable for the stub to start it.
        File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // The arguments include a space and embedded quotes to show that quoting survives the
        // hand-over.
        var start = new ProcessStartInfo("mono") { ArgumentList = { stub, "plain", "two words", "say \"hi\"" } };
        using (var mono = Process.Start(start)!)
        {
            Assert.True(mono.WaitForExit(60_000));
            Assert.Equal(0, mono.ExitCode);
        }
        // Polls for up to 100 × 100 ms = 10 s, since the launcher may still be writing after the
        // stub has exited.
        for (var i = 0; i < 100 && !File.Exists(output); i++) Thread.Sleep(100);

        // The first line is $PWD, so the launcher must run with the program folder as its working
        // folder.
        Assert.Equal(new[] { program, "plain", "two words", "say \"hi\"" }, File.ReadAllLines(output));
    }
}
