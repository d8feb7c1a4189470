/*
 * Finds the server's identity. An identity already stored in ArcServerCfg.xml wins, a missing
 * License.art gives null, and otherwise the identity is imported from the legacy license through a
 * type and method found by reflection. The import ends in a validated ServerIdentity or an
 * InvalidDataException.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcServerConfig
{
    public static class ServerIdentityBootstrap
    {
        public static ServerIdentity? Resolve(string installRoot, string configRoot)
        {
            var existing = ServerIdentityStore.Read(Path.Combine(configRoot, "ArcServerCfg.xml"));
            if (existing != null)
                return existing;
            if (!File.Exists(Path.Combine(installRoot, "License.art")))
                return null;
            // Passing false makes GetType return null instead of throwing when the legacy type is
            // absent from the assembly.
            var legacy = typeof(ServerIdentityBootstrap).Assembly.GetType("ArcEngine.ArcObjs.ArcUtils.LicenseFile", false);
            if (legacy == null)
                throw new InvalidDataException("Legacy encrypted-license import is unavailable in this source build. Configure the server callsign before starting.");
            var read = legacy.GetMethod("ReadLicenseXml", BindingFlags.Static | BindingFlags.NonPublic);
            var resultSource = (XmlDocument)read!.Invoke(null, null)!;
            var root = resultSource.DocumentElement;
            if (root == null || root.Name != "Arc" || root["Call"] == null)
                throw new InvalidDataException("Legacy license identity is unreadable. Configure the server callsign before starting.");
            Guid id;
            // A Capability element gets a freshly generated id. Otherwise the Id element must
            // parse to a non-empty GUID, which TryParse writes straight into id, so that branch
            // needs no body.
            if (root["Capability"] != null)
            {
                id = Guid.NewGuid();
            }
            else if (root["Id"] != null && Guid.TryParse(root["Id"]!.InnerText, out id) && id != Guid.Empty)
            {
            }
            else
            {
                throw new InvalidDataException("Legacy license installation ID is invalid.");
            }
            // The Call text is copied as read and then checked by Validate, whose failure
            // propagates to the caller.
            var result = new ServerIdentity { Call = root["Call"]!.InnerText, Id = id };
            result.Validate();
            return result;
        }
    }
}
