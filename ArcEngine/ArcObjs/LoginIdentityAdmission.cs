/*
 * Tracks which connection, keyed by Guid, holds each canonical login callsign, with two
 * dictionaries kept in step under one lock. A connection claims a call with Reserve, then either
 * confirms it with Ready or undoes it with Restore, and Release drops it on disconnect. When a
 * newer login replaces a holder, the displaced owner stays linked as Previous until the newcomer
 * is ready, so an undo or release can hand the call back to it.
 */
using System;
using System.Collections.Generic;
using ArcEngine.ArcServerConfig;
using ArcShared.ArcUtils;
using System.Text.RegularExpressions;
namespace ArcEngine.ArcObjs{
internal sealed class LoginIdentityAdmission{
readonly object gate=new object();
readonly Dictionary<string,Owner> owners=new Dictionary<string,Owner>(StringComparer.Ordinal);
readonly Dictionary<Guid,Owner> byId=new Dictionary<Guid,Owner>();
internal sealed class Owner{internal Guid Id;internal string Call;internal bool Node;internal bool Ready;internal Owner Previous;}
/// <summary>
/// Falls back to trimming and upper-casing, then rewrites a trailing numeric suffix without leading
/// zeros and drops a zero one: "ab1cd-05" becomes "AB1CD-5" and "AB1CD-0" becomes "AB1CD".
/// </summary>
internal static string Canonical(string call){
string c;
if(UtilsCallsign.TryNormalizeTelnetUserCall(call,out c))return c;
c=(call??"").Trim().ToUpperInvariant();
if(!UtilsCallsign.IsValidCall(c))throw new ArgumentException("Invalid login callsign.");
var m=Regex.Match(c,"-(\\d+)$");
if(m.Success){
long n=long.Parse(m.Groups[1].Value,System.Globalization.CultureInfo.InvariantCulture);
c=c.Substring(0,m.Index)+(n==0?"":"-"+n);
}
return c;
}
internal bool Reserve(string call,Guid id,bool requireNode,bool replaceDuplicate,out Owner prior){bool node=requireNode,replace=replaceDuplicate;
call=Canonical(call);
lock(gate){
prior=null;
Owner current;
if(byId.TryGetValue(id,out current)&&current.Call!=call)return false;
if(owners.TryGetValue(call,out current)){
// The same id reserving again succeeds only with the same node flag.
if(current.Id==id)return current.Node==node;
// Another holder is replaced only when neither side is a node, replacement was asked for and that
// holder has reached Ready.
if(node||current.Node||!replace||!current.Ready)return false;
prior=current;
}
// The 16384 cap applies only to calls nobody holds; taking over a held call reuses its slot.
if(owners.Count>=16384&&current==null)return false;
owners[call]=new Owner{Id=id,Call=call,Node=node,Previous=prior};
byId[id]=owners[call];
return true;
}}
internal string ClaimedCall(Guid id){
lock(gate){Owner owner;return byId.TryGetValue(id,out owner)?owner.Call:null;}
}
internal bool Owns(string call,Guid id){
lock(gate){Owner owner;return owners.TryGetValue(Canonical(call),out owner)&&owner.Id==id;}
}
internal void Ready(string call,Guid id){
lock(gate){Owner owner;if(owners.TryGetValue(Canonical(call),out owner)&&owner.Id==id){owner.Ready=true;owner.Previous=null;}}
}
internal void Restore(string call,Guid id,Owner prior){
lock(gate){call=Canonical(call);Owner owner;if(!owners.TryGetValue(call,out owner)||owner.Id!=id)return;byId.Remove(id);
if(prior==null||!byId.ContainsKey(prior.Id))owners.Remove(call);else owners[call]=prior;}
}
internal void Release(Guid id){
lock(gate){Owner old;if(!byId.TryGetValue(id,out old))return;byId.Remove(id);
Owner current;if(!owners.TryGetValue(old.Call,out current))return;
// The previous owner is reinstated only while its own id is still registered; otherwise the call
// is freed.
if(current.Id==id){if(current.Previous==null||!byId.ContainsKey(current.Previous.Id))owners.Remove(old.Call);else owners[old.Call]=current.Previous;}
else if(current.Previous!=null&&current.Previous.Id==id)current.Previous=null;
}}}
}
