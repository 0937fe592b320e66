/*
 * Reads, writes and deletes files, by default under the app's local application-data folder, with
 * overloads that take an explicit folder instead. Before each write, any existing file is deleted
 * and an empty one is created. Between those steps it polls every 100 ms until the file system
 * shows each change, then writes the full contents.
 */
using MivaZo.DependencyInterfaces;
using System;
using System.IO;
using Java.Lang;

namespace IxsaRia.Droid
{
	public class FileIO : IFileIO
	{
		public string Root
		{
			get
			{
				return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			}
		}

		public void WriteToFile(byte[] data, string fileName)
		{
			var filePath = Path.Combine(Root, fileName);
			ClearAndCreateFile(filePath);
			// WriteAllBytes replaces the empty file created just before.
			File.WriteAllBytes(filePath, data);
		}

		public void WriteToFile(byte[] data, string folderPath, string fileName)
		{
			var filePath = Path.Combine(folderPath, fileName);
			ClearAndCreateFile(filePath);
			File.WriteAllBytes(filePath, data);
		}

		public void WriteToFile(string data, string fileName)
		{
			var filePath = Path.Combine(Root, fileName);
			ClearAndCreateFile(filePath);
			File.WriteAllText(filePath, data);
		}

		public void WriteToFile(string data, string folderPath, string fileName)
		{
			var filePath = Path.Combine(folderPath, fileName);
			ClearAndCreateFile(filePath);
			File.WriteAllText(filePath, data);
		}

		public byte[] ReadFromFile(string fileName)
		{
			var filePath = Path.Combine(Root, fileName);
			// A missing file gives null rather than an exception.
			if (File.Exists(filePath))
				return File.ReadAllBytes(filePath);
			else
				return null;
		}

		public string[] GetFilesInDirectory(string directory)
		{
			// The directory is used exactly as given, not joined with Root.
			return Directory.GetFiles(directory);
		}

		public void DeleteFile(string fileName)
		{
			var filePath = Path.Combine(Root, fileName);
			if (File.Exists(filePath))
				File.Delete(filePath);
		}

		private void ClearFile(string filePath)
		{
			if (File.Exists(filePath))
			{
				File.Delete(filePath);
				while (File.Exists(filePath))
				{
					Thread.Sleep(100);
				}
			}
		}

		private void ClearAndCreateFile(string filePath)
		{
			ClearFile(filePath);
			var newFile = File.CreateText(filePath);
			newFile.Close();
			while (!File.Exists(filePath))
			{
				Thread.Sleep(100);
			}
		}
	}
}
