/*
 * Chooses a chunk size for a file from its byte count, using an ascending list of power-of-two
 * sizes held by a lazily created singleton. The constructor builds the list once, and GetChunkSize
 * returns the first size above one ten-thousandth of the file size, falling back to 8 MB.
 */
using System;
using System.Collections.Generic;

namespace ChunkSizeCalculator
{
	#region Global Struct
	public class ChunkSizeCalculator
	{
		// Instance of singleton
		private static volatile ChunkSizeCalculator uniqueInstance;
		private static readonly object syncRoot = new Object();
		public static ChunkSizeCalculator Instance()
		{
			if (uniqueInstance == null)
			{
				lock (syncRoot)
				{
					// The second check under the lock stops two racing threads from each creating
					// an instance.
					if (uniqueInstance == null)
						uniqueInstance = new ChunkSizeCalculator();
				}
			}

			return uniqueInstance;
		}

		private List<int> _chunkSizeRepository = null;
		private ChunkSizeCalculator()
		{
			BuildChunkSizeRepository();
		}

		private void BuildChunkSizeRepository()
		{
			_chunkSizeRepository = new List<int>(new int[] { ChunkSizeTypes.MB8, ChunkSizeTypes.MB16, ChunkSizeTypes.MB32, ChunkSizeTypes.MB64, ChunkSizeTypes.MB128 });
			_chunkSizeRepository.Sort(new IntegerComparerAscending());
		}

		public int GetChunkSize(ulong fileSize)
		{
			// Example: 200,000,000,000 bytes gives 20,000,000, which is above MB16 (16,777,216)
			// and below MB32, so MB32 is returned.
			ulong size = (ulong)(fileSize / 10000);


			if (_chunkSizeRepository == null || _chunkSizeRepository.Count == 0)
				BuildChunkSizeRepository();

			if (_chunkSizeRepository == null)
				return ChunkSizeTypes.MB8;
			else
			{
				foreach (var chunkSize in _chunkSizeRepository)
				{
					if (size < (ulong)chunkSize)
						return chunkSize;
				}
				// Quotients of 128 MB or more, from files of about 1.34 TB or larger, get the
				// smallest size.
				return ChunkSizeTypes.MB8;
			}
		}

		public struct ChunkSizeTypes
		{
			public static int MB = (int)Math.Pow(2, 20);
			public static int GB = (int)Math.Pow(2, 30);
			public static int MB8 = 8 * MB;
			public static int MB16 = 16 * MB;
			public static int MB32 = 32 * MB;
			public static int MB64 = 64 * MB;
			public static int MB128 = 128 * MB;
		}

		public class IntegerComparerAscending : IComparer<int>
		{
			public int Compare(int a, int b)
			{
				return a.CompareTo(b);
			}
		}
	}
	#endregion
}
