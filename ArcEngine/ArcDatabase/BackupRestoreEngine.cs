/*
 * Declares plain data shapes with public get/set properties and no logic: a BackupManifest lists
 * BackupFile entries, and a RestoreJournal keeps its own BackupFile list.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using ArcEngine.ArcDatabase.Sqlite;
using ArcEngine.ArcServerConfig;
using Microsoft.Data.Sqlite;

namespace ArcEngine.ArcDatabase {
	/// <summary>
	/// One file record: area, relative path, entry name, hash, byte count and an Existed flag.
	/// </summary>
	public sealed class BackupFile {
		public string Area { get; set; }
		public string Relative { get; set; }
		public string Entry { get; set; }
		public string Hash { get; set; }
		public long Bytes { get; set; }
		public bool Existed { get; set; }
	}

	public sealed class BackupManifest {
		public int Format { get; set; }
		public string Identity { get; set; }
		public string Call { get; set; }
		public string Version { get; set; }
		public string CreatedUtc { get; set; }
		public string Installation { get; set; }
		public string InstanceRoot { get; set; }
		public string UserDatabase { get; set; }
		public string HistoryDatabase { get; set; }
		public bool SecurityState { get; set; }
		public bool History { get; set; }
		public List<BackupFile> Files { get; set; }
	}

	/// <summary>
	/// Carries installation, instance root and recovery strings next to the file list, repeating
	/// the installation and instance root fields that BackupManifest also has.
	/// </summary>
	public sealed class RestoreJournal {
		public int Format { get; set; }
		public string Installation { get; set; }
		public string InstanceRoot { get; set; }
		public string Recovery { get; set; }
		public List<BackupFile> Files { get; set; }
	}
}
