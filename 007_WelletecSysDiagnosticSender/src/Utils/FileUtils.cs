/*
 * Wraps file-system and process calls so that the failures each method catches become log entries
 * and default results instead of exceptions. ReadFile returns an empty string and DeleteFile does
 * nothing on the I/O errors they list, while SafeCopy reports its outcome as a bool.
 * RunProcessAndLogAsync runs an external program with redirected output under a wall-clock limit.
 * RotateDirectory deletes files older than a given age. Most messages go through a logger bound to
 * this class, but the process runner writes to the global Serilog logger.
 */
using System.Diagnostics;
using Serilog;

namespace Welletec.SysDiagnostic.Sender.Utils;

public static class FileUtils
{
    /// <summary>
    /// Captures Log.Logger as it is when this type is initialised; replacing Log.Logger afterwards
    /// does not change this field.
    /// </summary>
    private static readonly ILogger _logger =  Log.ForContext(typeof(FileUtils));

    public static string ReadFile(string filePath)
    {
        // An empty file and any of the four caught errors both give an empty string. Other
        // exceptions, such as an invalid path argument, still propagate.
        var fileContent = string.Empty;
        try
        {
            // The specific catches must stay above IOException, because FileNotFoundException and
            // DirectoryNotFoundException derive from it.
            fileContent = File.ReadAllText(filePath);
        }
        catch (FileNotFoundException)
        {
            _logger.Warning("Error: File '{FilePath}' not found.", filePath);
        }
        catch (DirectoryNotFoundException)
        {
            _logger.Warning("Error: Directory containing '{FilePath}' not found.", filePath);
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.Warning("Error: Access denied to file '{FilePath}'. {ErrorMessage}", filePath, ex.Message);
        }
        catch (IOException ex)
        {
            _logger.Warning("I/O error occurred while reading '{FilePath}'. {ErrorMessage}", filePath, ex.Message);
        }

        return fileContent;
    }

    public static void DeleteFile(string filePath)
    {
        try
        {
            // Caught errors are logged as warnings and swallowed, so the caller gets no signal
            // that the delete failed.
            File.Delete(filePath);
        }
        catch (FileNotFoundException)
        {
            _logger.Warning("Error: File '{FilePath}' not found.", filePath);
        }
        catch (DirectoryNotFoundException)
        {
            _logger.Warning("Error: Directory containing '{FilePath}' not found.", filePath);
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.Warning("Error: Access denied to file '{FilePath}'. {ErrorMessage}", filePath, ex.Message);
        }
        catch (IOException ex)
        {
            _logger.Warning("I/O error occurred while reading '{FilePath}'. {ErrorMessage}", filePath, ex.Message);
        }
    }

    public static bool SafeCopy(string sourcePath, string destinationPath, bool overwrite = true)
    {
        try
        {
            // These throws happen inside the try, so a blank path ends in the general catch and
            // returns false with an error log instead of reaching the caller.
            if (string.IsNullOrWhiteSpace(sourcePath))
                throw new ArgumentNullException(nameof(sourcePath));
            if (string.IsNullOrWhiteSpace(destinationPath))
                throw new ArgumentNullException(nameof(destinationPath));
            // A missing source returns false before any destination directory is created.
            if (!File.Exists(sourcePath))
            {
                _logger.Warning("Source file does not exist: {SourcePath}", sourcePath);
                return false;
            }

            var destinationDir = Path.GetDirectoryName(destinationPath);
            // A bare file name has an empty directory part, so nothing is created and the copy
            // goes to the current directory.
            if (!string.IsNullOrEmpty(destinationDir) && !Directory.Exists(destinationDir))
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
    /// arguments is passed as the whole argument string, unquoted. Timeout defaults to 20
    /// seconds; on timeout stdout is empty and stderr holds a timeout note.
    /// </summary>
    public static async Task<(string Stdout, string Stderr)> RunProcessAndLogAsync(
        string executable,
        string arguments,
        TimeSpan? timeout = null, 
        bool silentInfo = true)
        {
        // Twenty seconds applies when no timeout is passed.
        var actualTimeout = timeout ?? TimeSpan.FromSeconds(20);
        var stdout = string.Empty;
        var stderr = string.Empty;

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = executable,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var process = new Process { StartInfo = psi };
            process.Start();

            // Both streams are drained at the same time as the wait, so a process that fills one
            // pipe does not stall waiting for a reader.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            var exitTask = process.WaitForExitAsync();

            // Ждём либо завершения процесса, либо таймаута
            var completedTask = await Task.WhenAny(exitTask, Task.Delay(actualTimeout));

            // Output is returned even when the exit code is nonzero, and the code itself is not
            // returned, so a failure shows only in logs and in the stderr text.
            if (completedTask == exitTask)
            {
                // Процесс завершился в пределах таймаута
                await Task.WhenAll(stdoutTask, stderrTask);
                stdout = stdoutTask.Result;
                stderr = stderrTask.Result;

                // silentInfo defaults to true, which keeps successful stdout out of the log.
                if (!silentInfo && !string.IsNullOrWhiteSpace(stdout))
                {
                    Log.Information("Process stdout: {Stdout}", stdout);
                }

                if (process.ExitCode != 0)
                {
                    if (!string.IsNullOrWhiteSpace(stderr))
                    {
                        Log.Warning("Process stderr: {Stderr}", stderr);
                    }
                    Log.Error("Process {Executable} exited with code {ExitCode}", executable, process.ExitCode);
                }
            }
            else
            {
                // Таймаут истёк, процесс не завершился
                Log.Warning("Process {Executable} did not exit within {Timeout}, killing it...", 
                    executable, actualTimeout);
                
                try
                {
                    // Child processes are killed too. Any output already read is discarded and
                    // replaced by the timeout note.
                    process.Kill(entireProcessTree: true);
                    Log.Warning("Process {Executable} was killed due to timeout.", executable);
                }
                catch (Exception killEx)
                {
                    Log.Error(killEx, "Error killing process {Executable} after timeout {Timeout}", 
                        executable, actualTimeout);
                }
                
                stdout = string.Empty;
                stderr = $"Process timed out after {actualTimeout}. It was killed.";
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error running process {Executable}: {Message}", executable, ex.Message);
            // For a start failure, such as a missing executable, stdout stays empty and stderr
            // holds the exception message after 'Exception: '.
            stderr = "Exception: " + ex.Message;
        }
        
        return (stdout, stderr);
    }

    public static void RotateDirectory(DirectoryInfo directory, TimeSpan maxFileAge)
    {
        if (directory == null)
        {
            _logger.Warning("Directory '{Directory}' does not exist.", directory);
            return;
        }

        try
        {
            // GetFiles lists only the top level, so subdirectories are left alone. Age is local
            // now minus LastWriteTime: with a limit of 7 days, a file written 8 days ago is
            // deleted, and one exactly 7 days old stays because the test is strictly greater.
            var files = directory.GetFiles();
            var now = DateTime.Now;

            foreach (var file in files)
            {
                // Вычисляем возраст файла
                TimeSpan fileAge = now - file.LastWriteTime;
                if (fileAge > maxFileAge)
                {
                    // A failed delete is logged and the loop goes on to the next file; a failure
                    // to list the directory ends the call with one warning.
                    try
                    {
                        file.Delete();
                        _logger.Debug("File '{FileName}' was deleted because its age ({FileAge}) exceeds {MaxFileAge}.",
                            file.FullName, fileAge, maxFileAge);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning("Failed to delete file '{FileName}': {ErrorMessage}", file.FullName, ex.Message);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warning("Error while processing directory: '{Directory}': {ErrorMessage}", directory, ex.Message);
        }
    }
}
