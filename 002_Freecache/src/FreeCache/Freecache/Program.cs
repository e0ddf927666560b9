using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Dalvonia;

namespace FreeCache
{
	internal class Program
	{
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
				DirectoryInfo directoryInfo2 = directories[j];
				try
				{
					directoryInfo2.Delete(true);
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
							string text = Path.Combine(driveInfo.RootDirectory.FullName, Settings.GetInstance().DalvoniaCacheDirName);
							if (Directory.Exists(text))
							{
								Program.RemoveDirectory(text);
							}
						}
					}
					catch (Exception)
					{
					}
				}
				return;
			}
			if (!(args[0] == "-cof"))
			{
				return;
			}
			DriveInfo[] drives2 = DriveInfo.GetDrives();
			for (int j = 0; j < drives2.Length; j++)
			{
				DriveInfo driveInfo2 = drives2[j];
				try
				{
					if (driveInfo2.IsReady && driveInfo2.DriveType == DriveType.Fixed)
					{
						string text2 = Path.Combine(driveInfo2.RootDirectory.FullName, Settings.GetInstance().DalvoniaCacheDirName);
						if (Directory.Exists(text2))
						{
							string[] directories = Directory.GetDirectories(text2);
							for (int k = 0; k < directories.Length; k++)
							{
								string path = directories[k];
								Program.EmptyDirectory(Path.Combine(path, "BackupCache"));
								Program.EmptyDirectory(Path.Combine(path, "DeDupTemp"));
								Program.EmptyDirectory(Path.Combine(path, "ThumbsCache"));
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
