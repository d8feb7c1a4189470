/*
 * Builds a case-insensitive table that maps each accepted spelling of every configured user
 * command to that command's configuration entry. Each definition is split on single spaces, and
 * ProcessByCase expands every word into the forms a user may type. The one- to four-word handlers
 * then register every combination of those forms, joined by single spaces. A registration that
 * throws is logged by its message and the next command is tried, and GetCmdTag answers lookups
 * against whatever was registered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using ArcInterfaces.Io;
using log4net;

namespace ArcEngine.ArcCmds.UserProcessor;

public sealed class UserCmdLookup
{
    readonly Hashtable _hash;
    static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public UserCmdLookup()
    {
        var cmds = new UserCmdCfgs();
        _hash = new Hashtable();

        foreach (var userCmdCfg in cmds.List)
        {
            try
            {
                ProcessCommand(userCmdCfg);
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
    }

    public UserCmdCfg GetCmdTag(string msg)
    {
        // The key is lowercased to match the stored forms; a miss returns null, because the
        // Hashtable indexer yields null for an absent key.
        return (UserCmdCfg) _hash[msg.ToLowerInvariant()];
    }

    public void ProcessCommand(UserCmdCfg userCmdCfg)
    {
        var split = userCmdCfg.Definition.Split(' ');
        // Definitions of five or more words match no case and register nothing, without raising an
        // error.
        switch (split.Length)
        {
            case 1: Single(userCmdCfg, split); break;
            case 2: Double(userCmdCfg, split); break;
            case 3: Triple(userCmdCfg, split); break;
            case 4: Quad(userCmdCfg, split); break;
        }
    }

    void Single(UserCmdCfg userCmdCfg, string[] split)
    {
        var results = ProcessByCase(split[0]);
        // Hashtable.Add throws on a duplicate key, which the constructor catches per command, so one
        // clash stops only the rest of that command's registration.
        foreach (var r in results) _hash.Add(r, userCmdCfg);
    }

    void Double(UserCmdCfg userCmdCfg, string[] split)
    {
        // Now add permutations
        var results0 = ProcessByCase(split[0]);
        var results1 = ProcessByCase(split[1]);
        // For a definition "SHow DX" this registers "sh dx", "sho dx" and "show dx".
        foreach (var r0 in results0)
        foreach (var r1 in results1)
            _hash.Add(r0 + " " + r1, userCmdCfg);
    }

    void Triple(UserCmdCfg userCmdCfg, string[] split)
    {
        // Now add permutations
        var results0 = ProcessByCase(split[0]);
        var results1 = ProcessByCase(split[1]);
        var results2 = ProcessByCase(split[2]);
        foreach (var r0 in results0)
        foreach (var r1 in results1)
            foreach (var r2 in results2)
                _hash.Add(r0 + " " + r1 + " " + r2, userCmdCfg);
    }

    void Quad(UserCmdCfg userCmdCfg, string[] split)
    {
        // Now add permutations
        var results0 = ProcessByCase(split[0]);
        var results1 = ProcessByCase(split[1]);
        var results2 = ProcessByCase(split[2]);
        var results3 = ProcessByCase(split[3]);
        foreach (var r0 in results0)
        foreach (var r1 in results1)
            foreach (var r2 in results2)
                foreach (var r3 in results3)
                    _hash.Add(r0 + " " + r1 + " " + r2 + " " + r3, userCmdCfg);
    }

    /// <summary>
    /// The uppercase letters before the first lowercase one form the shortest accepted
    /// abbreviation, and each further letter adds one longer form. For "SHow" the list is "sh",
    /// "sho", "show"; a word with no lowercase letter, such as "DX", yields only its lowercased
    /// self.
    /// </summary>
    static List<string> ProcessByCase(string one)
    {
        var list = new List<string>();
        var hasLower = false;
        var partialString = string.Empty;
        foreach (var c in one.ToCharArray())
        {
            if (!hasLower && char.IsLower(c))
            {
                hasLower = true;
                list.Add(partialString.ToLowerInvariant());
            }

            partialString += c;
            if (hasLower) list.Add(partialString.ToLowerInvariant());
        }

        if (!hasLower) list.Add(one.ToLowerInvariant());

        return list;
    }
}
