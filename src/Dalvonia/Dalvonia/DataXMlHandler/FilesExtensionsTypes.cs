/*
 * File extension categories, used as keys of IBackupPlugin's streaming-rules dictionary.
 */
using System.Security.AccessControl;
using Microsoft.Win32;
using Dalvonia.BackupManager;
using LanreNor;
using Dalvonia.DataXMlHandler;
using Dalvonia.CommonTypes;

namespace Dalvonia.DataXMlHandler
{
	#region FilesExtentionTypes

	/// <summary>
	/// Numbering starts at 1, so a default value of 0 matches no member.
	/// </summary>
	public enum FilesExtensionsTypes { OfficeFiles = 1, FinancialFiles, Photoes, Music, Videos, Misc, Custom, RAWImage, NotSet }
	#endregion
}
