/*
 * Clears cache folders on each ready fixed drive, based on the first command-line argument. With
 * "-clr" it removes the whole cache directory under each drive root. With "-cof" it empties three
 * named subfolders inside each directory of that cache root. It then also empties the three
 * configured paths from Settings, if the features XML loads. Failures are swallowed at each step,
 * so one locked item or bad drive does not stop the rest.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Dalvonia;

namespace FreeCache
{
	internal class Program
	{
		/// <summary>
		/// Deletes top-level files, then subdirectories recursively, each in its own try, so
		/// failures are skipped and the directory itself is kept. A missing path is a no-op.
		/// </summary>
		public static void EmptyDirectory(string DirectoryPath)
		{
			if (!Directory.Exists(DirectoryPath))
			{
				return;
			}
			DirectoryInfo directoryInfo = new DirectoryInfo(DirectoryPath);
			FileInfo[] files = directoryInfo.GetFiles();
			for (int i = 0; i < files.Length; i++)
			{
				FileInfo fileInfo = files[i];
				try
				{
					fileInfo.Delete();
				}
				catch (Exception)
				{
				}
			}
			DirectoryInfo[] directories = directoryInfo.GetDirectories();
			for (int j = 0; j < directories.Length; j++)
			{
				DirectoryInfo subDirectory = directories[j];
				try
				{
					subDirectory.Delete(true);
				}
				catch (Exception)
				{
				}
			}
		}

		private static void RemoveDirectory(string path)
		{
			if (!Directory.Exists(path))
			{
				return;
			}
			// Emptying first removes whatever can be removed even if one entry blocks the
			// recursive delete below.
			Program.EmptyDirectory(path);
			try
			{
				Directory.Delete(path, true);
			}
			catch (Exception)
			{
			}
		}

		private static void Main(string[] args)
		{
			// An empty culture name yields the invariant culture.
			Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
			if (args.Length == 0)
			{
				return;
			}
			if (args[0] == "-clr")
			{
				DriveInfo[] drives = DriveInfo.GetDrives();
				for (int i = 0; i < drives.Length; i++)
				{
					DriveInfo driveInfo = drives[i];
					try
					{
						if (driveInfo.IsReady && driveInfo.DriveType == DriveType.Fixed)
						{
							string cacheRoot = Path.Combine(driveInfo.RootDirectory.FullName, Settings.GetInstance().DalvoniaCacheDirName);
							if (Directory.Exists(cacheRoot))
							{
								Program.RemoveDirectory(cacheRoot);
							}
						}
					}
					catch (Exception)
					{
					}
				}
				return;
			}
			// Any argument other than the two flags exits without doing anything.
			if (!(args[0] == "-cof"))
			{
				return;
			}
			DriveInfo[] allDrives = DriveInfo.GetDrives();
			for (int j = 0; j < allDrives.Length; j++)
			{
				DriveInfo driveInfo = allDrives[j];
				try
				{
					if (driveInfo.IsReady && driveInfo.DriveType == DriveType.Fixed)
					{
						string cacheRoot = Path.Combine(driveInfo.RootDirectory.FullName, Settings.GetInstance().DalvoniaCacheDirName);
						if (Directory.Exists(cacheRoot))
						{
							string[] directories = Directory.GetDirectories(cacheRoot);
							for (int k = 0; k < directories.Length; k++)
							{
								string cacheFolder = directories[k];
								Program.EmptyDirectory(Path.Combine(cacheFolder, Settings.BackupCacheDirectoryName));
								Program.EmptyDirectory(Path.Combine(cacheFolder, Settings.DeDupTempFolderName));
								Program.EmptyDirectory(Path.Combine(cacheFolder, Settings.ThumbsCacheFolderName));
							}
						}
					}
				}
				catch (Exception)
				{
				}
			}
			try
			{
				// UpdatePaths must run before _DalvoniaPaths is read, and both are skipped if the
				// XML fails to load.
				if (Settings.GetInstance().LoadFeaturesXML())
				{
					Settings.GetInstance().UpdatePaths();
					Program.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory);
					Program.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath);
					Program.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ThumbsCacheFolderPath);
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
