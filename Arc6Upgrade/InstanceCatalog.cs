/*
 * Declares the plain data shapes for a registry of server instances: InstanceRecord describes one
 * installed instance, RegistrationRecovery pairs a Target record with a Previous one, and
 * RemovalIntent describes a requested removal. They carry no logic of their own;
 * SetupInstanceState reads InstanceRecord's Call, Installation, Version and DataRoot.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Arc6Upgrade
{
    /* ----------------
     * File: ARC6/Arc6Upgrade/InstanceCatalog.cs
     * Purpose: Records kept in the shared registry of server instances.
     * ---------------- */
    internal sealed class InstanceRecord
    {
        public int Format { get; set; }
        public string Id { get; set; }
        public string ServerIdentityId { get; set; }
        public bool SupportsDataMove { get; set; }
        /// <summary>
        /// Shown as the choice label; SetupInstanceState substitutes "Registered node" when it is
        /// null and turns pipes and line breaks into spaces.
        /// </summary>
        public string Call { get; set; }
        public string Installation { get; set; }
        public string DataRoot { get; set; }
        /// <summary>
        /// Held as text. Setup passes it to Version.Parse and also compares it as a string with the
        /// version read from ArcServer.exe.
        /// </summary>
        public string Version { get; set; }
        public string InstallerHash { get; set; }
        public bool NativeMaintenance { get; set; }
        public string Shortcut { get; set; }
        /// <summary>
        /// Nullable, so an unset value stays distinct from an explicit false, unlike CreateDesktop.
        /// </summary>
        public bool? CreateStartMenu { get; set; }
        public bool CreateDesktop { get; set; }
        public string DesktopShortcut { get; set; }
        public string OperatorSid { get; set; }
        public string StartMenuScope { get; set; }
        public string DesktopScope { get; set; }
        public string ShortcutProfileRoot { get; set; }
        public string OperatorPrograms { get; set; }
        public string OperatorDesktop { get; set; }
        public string[] ProgramFiles { get; set; }
        public bool Removed { get; set; }
        public string StorageId { get; set; }
        public string StorageOwner { get; set; }
    }


    internal sealed class RegistrationRecovery
    {
        public int Format { get; set; }
        public InstanceRecord Target { get; set; }
        public InstanceRecord Previous { get; set; }
    }


    internal sealed class RemovalIntent
    {
        public int Format { get; set; }
        public string Id { get; set; }
        public string Installation { get; set; }
        public string DataRoot { get; set; }
        public bool DeleteData { get; set; }
    }
}
