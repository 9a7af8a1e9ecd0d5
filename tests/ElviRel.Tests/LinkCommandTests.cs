/*
 * Checks that the help and Telegram commands hand an https address to the system URL handler, and
 * that both fail with a message when no handler can be found. A test expecting success first calls
 * RecordingHandler, which writes a shell script named xdg-open into a per-test directory and puts
 * that directory first on PATH. Opened then waits for the file the script writes. Dispose restores
 * PATH and deletes the directory. PATH is process-wide, so these tests share the "PATH"
 * collection, which xUnit never runs in parallel with itself.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Comandos.Geral;
using Xunit;

namespace ElviRel.Tests
{
    /// <summary>
    /// The help and Telegram buttons hand their address to the system's URL handler (xdg-open on
    /// Linux). A recording xdg-open put first on PATH tells what it was given.
    /// </summary>
    [Collection("PATH")]
    public class LinkCommandTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own empty directory.
        /// </summary>
        private readonly string _bin = Directory.CreateTempSubdirectory("elvirel-bin").FullName;
        /// <summary>
        /// Captured before any test changes PATH, so Dispose can restore the value the process
        /// started with.
        /// </summary>
        private readonly string _oldPath = Environment.GetEnvironmentVariable("PATH");

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _oldPath);
            Directory.Delete(_bin, true);
        }

        private string RecordingHandler()
        {
            string record = Path.Combine(_bin, "opened.txt");
            string script = Path.Combine(_bin, "xdg-open");
            // Each run overwrites the record with its first argument, the address. The record path
            // is single-quoted so a space in the temp path does not split it.
            File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" > '{record}'\n");
            // Without the execute bit the shell skips the script during the PATH lookup, and the
            // command would behave as if no handler existed.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Prepending puts this script ahead of any real xdg-open; ':' is the Unix PATH
            // separator.
            Environment.SetEnvironmentVariable("PATH", _bin + ":" + _oldPath);
            return record;
        }

        private static string Opened(string record)
        {
            // The handler can finish after Execute returns, so this waits up to 100 × 50 ms = 5 s.
            // If the file never appears, ReadAllText throws and the test fails. Trim drops the
            // newline that echo adds.
            for (int i = 0; i < 100 && !File.Exists(record); i++) System.Threading.Thread.Sleep(50);
            return File.ReadAllText(record).Trim();
        }

        private Result Run(IExternalCommand cmd, out string message)
        {
            message = null;
            // The command reports failure text through the ref message; the element set is empty.
            return cmd.Execute(Revit.Session(), ref message, new ElementSet());
        }

        [Fact]
        public void HelpOpensTheHelpAddress()
        {
            string record = RecordingHandler();
            Assert.Equal(Result.Succeeded, Run(new OpenHelpCmd(), out _));
            Assert.StartsWith("https://", Opened(record));
        }

        [Fact]
        public void TelegramOpensTheGroupLink()
        {
            string record = RecordingHandler();
            Assert.Equal(Result.Succeeded, Run(new OpenTelegramCmd(), out _));
            Assert.StartsWith("https://t.me/", Opened(record));
        }

        [Fact]
        public void WithNoUrlHandlerBothFailWithAMessage()
        {
            // PATH is now only the temp directory, and this test never calls RecordingHandler, so
            // no xdg-open exists anywhere on it.
            Environment.SetEnvironmentVariable("PATH", _bin);
            Assert.Equal(Result.Failed, Run(new OpenHelpCmd(), out string help));
            Assert.Equal(Result.Failed, Run(new OpenTelegramCmd(), out string telegram));
            // The help message is only required to be non-blank, while the Telegram one must start
            // with its fixed prefix.
            Assert.False(string.IsNullOrWhiteSpace(help));
            Assert.StartsWith("Erro ao abrir o Telegram: ", telegram);
        }
    }
}
