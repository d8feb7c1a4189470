/*
 * Folds security decisions into per-reason counters and a short, deduplicated list of recent
 * events, and copies them out as snapshot rows; also defines the plain row types used by snapshots
 * and IP lookups, plus a parsed callsign list. Record writes and Snapshot reads, both under one
 * lock, and snapshot rows are new objects rather than the live ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcEngine.ArcServerConfig;
using ArcShared.ArcUtils;
namespace ArcEngine.ArcObjs{
public sealed class SecuritySummaryRow{public string Protection{get;set;}public string Reason{get;set;}public long Observed{get;set;}public long Enforced{get;set;}public DateTime LastUtc{get;set;}}
public sealed class SecurityEventRow{
public DateTime LastUtc{get;set;}public string Protection{get;set;}public string Reason{get;set;}public string Action{get;set;}public string Caller{get;set;}public string Origin{get;set;}public string Via{get;set;}public string Ip{get;set;}public string Provenance{get;set;}public string Evidence{get;set;}public string Identity{get;set;}public int RetrySeconds{get;set;}public long Decisions{get;set;}
}
public sealed class SecurityCooldownRow{
public string Source{get;set;}public string TargetKind{get;set;}public string Target{get;set;}public string Reason{get;set;}public string CreatedBy{get;set;}public Nullable<DateTime> ExpiresUtc{get;set;}public string Identity{get;set;}public string Mode{get;set;}public string EscalationMode{get;set;}public int RetrySeconds{get;set;}public int ProposedRetrySeconds{get;set;}
}
public sealed class SecurityQuarantineRow{
public string Address{get;set;}public string Mode{get;set;}public DateTime ExpiresUtc{get;set;}public int RetrySeconds{get;set;}public int CooldownEpisodes{get;set;}public int RejectedLogins{get;set;}public long DeniedConnections{get;set;}
}
public sealed class SecurityIpLookup{
public string Address{get;internal set;}public string ManualRule{get;internal set;}public string InboundRule{get;internal set;}public SecurityMode ManualRuleMode{get;internal set;}public SecurityMode InboundMode{get;internal set;}public bool InboundFromLegacyFiles{get;internal set;}public SecurityMode TemporaryMode{get;internal set;}
public ManualUserHold ManualHold{get;internal set;}
internal double? QuarantineDeadline{get;set;}
public DateTime? QuarantineExpiresUtc{get;internal set;}public bool QuarantineEligibleAddress{get;internal set;}
/// <summary>
/// An inbound or manual rule denies only in Enforce mode; a manual hold or a quarantine expiry
/// denies only when TemporaryMode is Enforce.
/// </summary>
public bool Denied{get{return(InboundRule!=null&&InboundMode==SecurityMode.Enforce)||(ManualRule!=null&&ManualRuleMode==SecurityMode.Enforce)||((ManualHold!=null||QuarantineExpiresUtc.HasValue)&&TemporaryMode==SecurityMode.Enforce);}}
}
public sealed class SecuritySnapshot{
public DateTime StartedUtc{get;set;}public SecuritySummaryRow[] Summary{get;set;}public SecurityEventRow[] Recent{get;set;}public SecurityCooldownRow[] Cooldowns{get;set;}public SecurityQuarantineRow[] Quarantines{get;set;}=new SecurityQuarantineRow[0];public int ActiveCooldownCount{get;set;}public int TrackedSessions{get;set;}
}
internal sealed class SecurityDiagnostics{
readonly object gate=new object();readonly DateTime started=DateTime.UtcNow;
readonly Dictionary<string,SecuritySummaryRow> totals=new Dictionary<string,SecuritySummaryRow>();
readonly LinkedList<SecurityEventRow> recent=new LinkedList<SecurityEventRow>();
/// <summary>
/// Observe-only sender-verification events go in their own list, so they cannot push other events
/// out of the 200-entry recent list.
/// </summary>
readonly LinkedList<SecurityEventRow> senderObservations=new LinkedList<SecurityEventRow>();
internal void Record(string protection,SecurityMode mode,string reason,string identity,string caller,string origin,string via,string ip,string provenance,bool enforced,int retry,string evidence=""){
if(mode==SecurityMode.Off||string.IsNullOrEmpty(reason))return;
lock(gate){
// Reasons beginning "manual IP block " share one summary row, while the event row keeps the full
// reason.
string r=reason.StartsWith("manual IP block ",StringComparison.Ordinal)?"manual IP block":reason,key=protection+"\n"+r;SecuritySummaryRow row;
// At most 127 distinct protection and reason rows are made; later new keys fold into one "Other"
// row, and because protection is overwritten too, the event row is also filed under "Other".
if(!totals.TryGetValue(key,out row)){if(totals.Count>=127){key="Other";r="additional reasons";protection="Other";}if(!totals.TryGetValue(key,out row))totals[key]=row=new SecuritySummaryRow{Protection=protection,Reason=r};}
if(enforced)row.Enforced++;else row.Observed++;row.LastUtc=DateTime.UtcNow;
var list=protection=="Sender verification"&&!enforced?senderObservations:recent;
var node=list.First;
while(node!=null&&(node.Value.Protection!=protection||node.Value.Identity!=identity||node.Value.Caller!=caller||node.Value.Origin!=origin||node.Value.Reason!=reason||node.Value.Action!=(enforced?"enforce":"observe")))node=node.Next;
SecurityEventRow evt=node==null?new SecurityEventRow{Decisions=0}:node.Value;
if(node!=null)list.Remove(node);
evt.LastUtc=row.LastUtc;
evt.Protection=protection;
evt.Reason=reason;
evt.Action=enforced?"enforce":"observe";
evt.Identity=identity;
evt.Caller=caller;
evt.Origin=origin;
evt.Via=via;
evt.Ip=ip;
evt.Provenance=provenance;
evt.RetrySeconds=retry;
evt.Decisions++;
evt.Evidence=evidence;
list.AddFirst(evt);
// Each list holds at most 200 events and drops the one updated least recently.
if(list.Count>200)list.RemoveLast();
}}
internal SecuritySnapshot Snapshot(){
// Merges both event lists newest first and orders summary rows by protection, then reason; every
// row is copied, so callers cannot change the live counters.
lock(gate)return new SecuritySnapshot{StartedUtc=started,Summary=totals.Values.OrderBy(x=>x.Protection).ThenBy(x=>x.Reason).Select(x=>new SecuritySummaryRow{Protection=x.Protection,Reason=x.Reason,Observed=x.Observed,Enforced=x.Enforced,LastUtc=x.LastUtc}).ToArray(),Recent=recent.Concat(senderObservations).OrderByDescending(x=>x.LastUtc).Select(x=>new SecurityEventRow{LastUtc=x.LastUtc,Protection=x.Protection,Reason=x.Reason,Action=x.Action,Caller=x.Caller,Origin=x.Origin,Via=x.Via,Ip=x.Ip,Provenance=x.Provenance,Evidence=x.Evidence,Identity=x.Identity,RetrySeconds=x.RetrySeconds,Decisions=x.Decisions}).ToArray()};
}
}
internal sealed class SecurityCallsignList{
readonly HashSet<string> calls;
internal readonly string Text;
/// <summary>
/// Text lists the stored calls in ordinal order, joined by "; ".
/// </summary>
SecurityCallsignList(HashSet<string> values){calls=values;Text=string.Join("; ",values.OrderBy(x=>x,StringComparer.Ordinal));}
/// <summary>
/// The query is reduced with SecurityAdmission.BaseCall, just as Parse reduced the stored entries,
/// so both sides compare in the same form.
/// </summary>
internal bool Contains(string call){return calls.Contains(SecurityAdmission.BaseCall(call));}
internal static SecurityCallsignList Parse(string text){
// Null reads as empty and gives an empty list; tokens are split on spaces, tabs, line breaks,
// commas and semicolons.
text=text??"";if(text.Length>65536)throw new ArgumentException("Callsign list is too long (maximum 65536 characters).");
var values=new HashSet<string>(StringComparer.Ordinal);
foreach(string raw in text.Split(new[]{' ','\t','\r','\n',',',';'},StringSplitOptions.RemoveEmptyEntries)){
string call;if(!UtilsCallsign.TryNormalizeTelnetUserCall(raw,out call))throw new ArgumentException("Invalid policy callsign: "+raw);
// Duplicates after BaseCall reduction count once; the 4097th distinct call throws, and any invalid
// token rejects the whole list.
values.Add(SecurityAdmission.BaseCall(call));if(values.Count>4096)throw new ArgumentException("Maximum 4096 distinct callsigns per list.");
}
return new SecurityCallsignList(values);
}
}
}
