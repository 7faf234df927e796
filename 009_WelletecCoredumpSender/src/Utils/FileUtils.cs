/*
 * Helpers for reading, deleting and copying files, running an external process with a timeout, and
 * pruning old files from a directory. Most methods catch exceptions, log them through Serilog and
 * return a fallback (empty string, false or an error text) instead of throwing, so callers must
 * check the result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Serilog;

namespace Welletec.Coredump.Sender.Utils;

public static class FileUtils
{
    private static readonly ILogger _logger = Log.ForContext(typeof(FileUtils));

    /// <summary>
    /// Returns the file text, or an empty string when the file or directory is missing, access is
    /// denied or an I/O error occurs; an empty file gives the same result. Other exceptions, such
    /// as for an empty path, propagate.
    /// </summary>
    public static string ReadFile(string filePath)
    {
        var fileContent = string.Empty;
        try
        {
            fileContent = File.ReadAllText(filePath);
        }
        catch (FileNotFoundException)
        {
            _logger.Warning($"Error: File '{filePath}' not found.");
        }
        catch (DirectoryNotFoundException)
        {
            _logger.Warning($"Error: Directory containing '{filePath}' not found.");
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.Warning($"Error: Access denied to file '{filePath}'. {ex.Message}");
        }
        catch (IOException ex)
        {
            _logger.Warning($"I/O error occurred while reading '{filePath}': {ex.Message}");
        }
        return fileContent;
    }
    /// <summary>
    /// Failures are logged as warnings and not rethrown, so the caller does not learn whether the
    /// file was removed.
    /// </summary>
    public static void DeleteFile(string filePath)
    {
        try
        {
            File.Delete(filePath);
        }
        catch (FileNotFoundException)
        {
            _logger.Warning($"Error: File '{filePath}' not found.");
        }
        catch (DirectoryNotFoundException)
        {
            _logger.Warning($"Error: Directory containing '{filePath}' not found.");
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.Warning($"Error: Access denied to file '{filePath}'. {ex.Message}");
        }
        catch (IOException ex)
        {
            _logger.Warning($"I/O error occurred while reading '{filePath}': {ex.Message}");
        }
    }
    /// <summary>
    /// Returns true only when the copy ran and the destination exists afterwards; every failure is
    /// logged and turned into false.
    /// </summary>
    public static bool SafeCopy(string sourcePath, string destinationPath, bool overwrite = true)
    {
        try
        {
            // These ArgumentNullExceptions are caught by the general handler below, so blank paths
            // also end as false.
            if (string.IsNullOrWhiteSpace(sourcePath))
                throw new ArgumentNullException(nameof(sourcePath));
            if (string.IsNullOrWhiteSpace(destinationPath))
                throw new ArgumentNullException(nameof(destinationPath));

            if (!File.Exists(sourcePath))
            {
                _logger.Warning("Source file does not exist: {SourcePath}", sourcePath);
                return false;
            }

            // Missing parent directories of the destination are created first, so File.Copy does
            // not fail on them.
            var destinationDir = Path.GetDirectoryName(destinationPath);
            if (!Directory.Exists(destinationDir))
            {
                _logger.Debug("Creating destination directory: {Directory}", destinationDir);
                Directory.CreateDirectory(destinationDir);
            }

            File.Copy(sourcePath, destinationPath, overwrite);

            if (!File.Exists(destinationPath))
            {
                _logger.Error("Copy operation failed: {SourcePath} -> {DestinationPath}", sourcePath, destinationPath);
                return false;
            }

            _logger.Information("Successfully copied: {SourcePath} -> {DestinationPath}", sourcePath, destinationPath);
            return true;
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.Error(ex, "Access denied when copying {SourcePath} to {DestinationPath}", sourcePath, destinationPath);
            return false;
        }
        catch (IOException ex) when (ex.Message.Contains("already exists"))
        {
            _logger.Warning("Destination file already exists and overwrite was false: {DestinationPath}", destinationPath);
            return false;
        }
        catch (PathTooLongException ex)
        {
            _logger.Error(ex, "Path too long when copying {SourcePath}", sourcePath);
            return false;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Unexpected error copying {SourcePath} to {DestinationPath}", sourcePath, destinationPath);
            return false;
        }
    }

    /// <summary>
    /// Runs the executable with the given argument string. The default timeout is 20 seconds.
    /// </summary>
    public static async Task<(string stdout, string error)> RunProcessAndLogAsync(string executable, string arguments,
        TimeSpan? timeout = default, bool silentInfo = true)
    {
        TimeSpan actualTimeout = timeout ?? TimeSpan.FromSeconds(20);

        string stdout = string.Empty;
        string error = string.Empty;
        try
        {
            var startInfo = new ProcessStartInfo(executable, arguments)
            {
                RedirectStandardOutput = true,//можно получить stdout
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = new Process { StartInfo = startInfo };

            process.Start();

            // Both streams are read while the process runs, so a child that fills one pipe buffer
            // is not blocked waiting for a reader.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();

            var exitTask = process.WaitForExitAsync();
            // Exit races a delay of the timeout; whichever finishes first decides between
            // collecting output and killing the process.
            var finished = await Task.WhenAny(exitTask, Task.Delay(actualTimeout));
            if (finished == exitTask)
            {
                await Task.WhenAll(stdoutTask, stderrTask);

                stdout = stdoutTask.Result;
                error = stderrTask.Result;

                // silentInfo defaults to true, so stdout is logged only when a caller passes
                // false; stderr is logged only for a non-zero exit code, which is not returned.
                if (!silentInfo && !string.IsNullOrWhiteSpace(stdout))
                {
                    Log.Information("Process stdout: {Stdout}", stdout);
                }
                if (process.ExitCode != 0)
                {
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        Log.Warning("Process stderr: {Stderr}", error);
                    }
                    Log.Error("Process {Executable} exited with code {ExitCode}", executable, process.ExitCode);
                }
            }
            else
            {
                Log.Warning($"Process {executable} did not exit within {actualTimeout}, killing it...", executable, actualTimeout);
                try
                {
                    // Killing the whole tree also stops child processes; on timeout stdout stays
                    // empty and error holds the timeout message.
                    process.Kill(entireProcessTree: true);
                    Log.Warning("Process {Executable} was killed due to timeout.", executable);
                }
                catch (Exception killEx)
                {
                    Log.Error(killEx, "Error killing process {Executable} after timeout {Timeout}", executable, actualTimeout);
                }
                error = $"Process timed out after {actualTimeout}. It was killed.";
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error running process {Executable}: {Message}", executable, ex.Message);
            // Start failures, such as a missing executable, return empty stdout and the exception
            // message in error.
            error = "Exception: " + ex.Message;
        }

        return (stdout, error);
    }

    /// <summary>
    /// Deletes files directly in the directory, not in subdirectories, whose last write is older
    /// than maxFileAge before local now; with a 7-day age, a file written 8 days ago goes and one
    /// written 6 days ago stays. A failed delete is logged and the loop continues.
    /// </summary>
    public static void RotateDirectory(DirectoryInfo directory, TimeSpan maxFileAge)
    {
        // A null directory is only logged; a directory that does not exist makes GetFiles throw,
        // and the outer catch logs that.
        if (directory == null)
        {
            _logger.Warning($"Directory '{directory}' does not exist.");
            return;
        }

        try
        {
            FileInfo[] files = directory.GetFiles();
            DateTime now = DateTime.Now;
            foreach (FileInfo file in files)
            {
                var fileAge = now - file.LastWriteTime;
                if (fileAge > maxFileAge)
                {
                    try
                    {
                        file.Delete();
                        _logger.Debug($"File '{file.FullName}' was deleted because its age ({fileAge}) exceeds {maxFileAge}.");
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning($"Failed to delete file '{file.FullName}': {ex.Message}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warning($"Error while processing directory: '{directory}': {ex.Message}");
        }
    }
}
