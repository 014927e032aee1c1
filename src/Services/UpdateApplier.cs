using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace BranoMex.Services;

public static class UpdateApplier
{
	private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(30);

	private static string LogPath => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BranoMex", "update.log");

	/// <summary>
	/// Runs from the new version's folder and copies that folder over targetDir. Returns 0 on
	/// success or when there is nothing to do, and -1 after logging and warning the user.
	/// </summary>
	public static int Run(string targetDir, int previousPid, string[] relaunchFlags)
	{
		try
		{
			var source = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
			targetDir = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar);
			Log($"applying update: {source} -> {targetDir} (waiting for pid {previousPid})");
			if (string.Equals(source, targetDir, StringComparison.OrdinalIgnoreCase))
			{
				Log("source and target are the same directory; nothing to apply");
				return 0;
			}

			// The copy starts even if the old process is still running; CopyWithRetry covers files
			// it keeps locked.
			WaitForExit(previousPid);
			CopyDirectory(source, targetDir);
			var exe = Path.Combine(targetDir, "BranoMex.exe");
			Log("copied; starting " + exe);
			var startInfo = new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = targetDir };
			foreach (var flag in relaunchFlags)
				startInfo.ArgumentList.Add(flag);
			Process.Start(startInfo);
			return 0;
		}
		catch (Exception ex)
		{
			Log($"FAILED: {ex}");
			try
			{
				MessageBox.Show(
					"Aktualizaci se nepodařilo dokončit. Program nadále funguje v původní verzi.\n\n" +
					$"Podrobnosti: {LogPath}",
					"BranoMex.cc", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
			catch
			{
			}
			return -1;
		}
	}

	private static void WaitForExit(int pid)
	{
		try
		{
			using var process = Process.GetProcessById(pid);
			// ArgumentException means the pid no longer exists, so the copy starts immediately.
			if (!process.WaitForExit((int)ExitWait.TotalMilliseconds))
				Log("the previous process did not exit in time; copying anyway");
		}
		catch (ArgumentException)
		{
		}
	}

	private static void CopyDirectory(string source, string target)
	{
		// Directories are created first so empty ones are reproduced; files only in the target are
		// left in place.
		Directory.CreateDirectory(target);
		foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
			Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, dir)));
		// Each target file is copied aside before it is replaced, so a copy that fails part-way
		// puts back the files already replaced and removes the ones added: the old version stays
		// whole.
		var backupDir = Path.Combine(Path.GetTempPath(), "BranoMex-update-" + Guid.NewGuid().ToString("N"));
		var copied = new List<(string Destination, string? Backup)>();
		try
		{
			foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
			{
				var relative = Path.GetRelativePath(source, file);
				var destination = Path.Combine(target, relative);
				string? backup = null;
				if (File.Exists(destination))
				{
					backup = Path.Combine(backupDir, relative);
					Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
					File.Copy(destination, backup);
				}
				CopyWithRetry(file, destination);
				copied.Add((destination, backup));
			}
		}
		catch
		{
			Log($"copy failed; restoring the {copied.Count} files already copied from {backupDir}");
			foreach (var (destination, backup) in copied)
			{
				if (backup != null)
					CopyWithRetry(backup, destination);
				else
					File.Delete(destination);
			}
			// Reached once every file is back; a failed restore leaves the copies aside for the user.
			try { Directory.Delete(backupDir, recursive: true); } catch { }
			throw;
		}
		try { Directory.Delete(backupDir, recursive: true); } catch { }
	}

	private static void CopyWithRetry(string source, string destination)
	{
		// 11 tries with 500 ms between them waits up to 5 s per file. The last failure is not
		// caught and aborts the update (CopyDirectory then puts the old files back), and other
		// exception types abort at once.
		const int attempts = 11;
		for (var i = 0; i < attempts; i++)
		{
			try
			{
				File.Copy(source, destination, overwrite: true);
				return;
			}
			catch (IOException) when (i < attempts - 1)
			{
				Thread.Sleep(500);
			}
			catch (UnauthorizedAccessException) when (i < attempts - 1)
			{
				Thread.Sleep(500);
			}
		}
	}

	internal static void Log(string message)
	{
		// Logging failures are swallowed so the log can never stop the update.
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
			File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
		}
		catch
		{
		}
	}
}
