/*
 * Counts rejected logins per exact address in episodes and, once enough episodes and rejections
 * fall inside a sliding window, places the address in a timed quarantine that Check reports or
 * enforces. Times are seconds passed in by the caller as doubles; one lock guards the entry map,
 * and each public entry point first prunes idle entries and resets entries whose quarantine has
 * run out. CaptureState and RestoreState carry active quarantines and recent episodes across a
 * restart through SecurityCheckpointTime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ArcEngine.ArcServerConfig;
using ArcShared.ArcUtils;
namespace ArcEngine.ArcObjs{
internal sealed class TimedIpQuarantine{
internal const int Capacity=2048;
double nextPrune;
sealed class Episode{internal double Start;internal int Rejections;}
sealed class Entry{
/// <summary>
/// Until is the quarantine deadline, 0 when there is none; Last is the latest activity, which Prune
/// uses.
/// </summary>
internal string Identity;internal double Last,Until;int _rejections;
internal int Rejections{get{return _rejections;}set{_rejections=value;}}
internal long Denied;
internal Episode Current;
internal readonly Queue<Episode> Episodes=new Queue<Episode>();
internal string Evidence="";
internal double LastEpisode=double.NegativeInfinity,LastReport=double.NegativeInfinity;
}
readonly object gate=new object();
readonly Dictionary<string,Entry> entries=new Dictionary<string,Entry>(StringComparer.Ordinal);
static int Bound(int value,int minimum,int maximum){return Math.Max(minimum,Math.Min(maximum,value));}
void Prune(SecurityCfg cfg,double now){
// Runs at most once every 30 seconds and removes entries that are not quarantined and have been
// idle longer than the window, clamped to 300 to 86400 seconds.
if(now<nextPrune)return;
nextPrune=now+30;
int window=Bound(cfg.IpQuarantineWindowSeconds,300,86400);
foreach(string key in entries.Where(x=>x.Value.Until<=now&&now-x.Value.Last>window).Select(x=>x.Key).ToArray())entries.Remove(key);
}
static void Recover(Entry entry,double now){
// Once a deadline passes, the entry starts over with no episodes or counts, so an expired
// quarantine leaves no history behind.
if(entry.Until<=0||now<entry.Until)return;
entry.Until=0;entry.Episodes.Clear();entry.Current=null;entry.Rejections=0;
entry.LastEpisode=double.NegativeInfinity;
entry.Denied=0;entry.LastReport=double.NegativeInfinity;
}
internal void Rejected(SecurityCfg cfg,string address,double episode,double now){
RejectedPair(cfg,address,episode,episode,now);
}
internal void RejectedPair(SecurityCfg cfg,string address,double episode,double relatedEpisode,double now){
if(cfg==null||cfg.IpQuarantineMode==SecurityMode.Off||cfg.LoginMode!=SecurityMode.Enforce||address==null)return;
lock(gate){
Prune(cfg,now);
Entry entry;
// New addresses are ignored once 2048 are tracked.
if(!entries.TryGetValue(address,out entry)){if(entries.Count>=Capacity)return;entry=new Entry{Identity="IQ:"+address};entries[address]=entry;}
Recover(entry,now);entry.Last=now;
// Rejections during an active quarantine are not counted.
if(entry.Until>now)return;
int window=Bound(cfg.IpQuarantineWindowSeconds,300,86400);
while(entry.Episodes.Count>0&&now-entry.Episodes.Peek().Start>window)entry.Rejections-=entry.Episodes.Dequeue().Rejections;
if(episode<now-window)return;
if(entry.Episodes.Count==0){entry.Rejections=0;entry.LastEpisode=double.NegativeInfinity;}
// A new episode starts only for a time later than any seen so far, and at most 20 are kept;
// because LastEpisode also takes relatedEpisode, a later call stamped with that related time adds
// to the current episode.
if(episode>entry.LastEpisode){
if(entry.Episodes.Count>=20)entry.Rejections-=entry.Episodes.Dequeue().Rejections;
entry.Current=new Episode{Start=episode};entry.Episodes.Enqueue(entry.Current);
}
entry.LastEpisode=Math.Max(entry.LastEpisode,Math.Max(episode,relatedEpisode));var current=entry.Current;
if(current.Rejections<100000){current.Rejections++;entry.Rejections++;}
// Example: with episodes 3 and rejected logins 10, three episodes in the window holding 10
// rejections in all start a quarantine of the duration clamped to 60 to 86400 seconds; each
// setting is clamped first, so an episodes value of 1 acts as 2.
if(entry.Episodes.Count>=Bound(cfg.IpQuarantineEpisodes,2,20)&&entry.Rejections>=Bound(cfg.IpQuarantineRejectedLogins,10,100000))
entry.Until=now+Bound(cfg.IpQuarantineDurationSeconds,60,86400);
}}
internal SecurityAdmission.Decision Check(SecurityCfg cfg,string address,double now){
lock(gate){
if(cfg==null||cfg.IpQuarantineMode==SecurityMode.Off){entries.Clear();return new SecurityAdmission.Decision();}
Prune(cfg,now);
Entry entry;
if(address==null||!entries.TryGetValue(address,out entry))return new SecurityAdmission.Decision();
Recover(entry,now);
if(entry.Until<=now)return new SecurityAdmission.Decision();
entry.Last=now;bool enforce=cfg.IpQuarantineMode==SecurityMode.Enforce;
// Observe mode allows the connection and does not count it as denied, but still reports it.
if(enforce&&entry.Denied<long.MaxValue)entry.Denied++;
// Reports at most once a minute per address, and only then refreshes the evidence text;
// RetrySeconds rounds up, so 0.2 seconds left gives 1.
bool log=now-entry.LastReport>=60;
if(log){entry.LastReport=now;entry.Evidence="rejected-logins="+entry.Rejections+"; cycles="+entry.Episodes.Count+"; denied-connections="+entry.Denied;}
return new SecurityAdmission.Decision{Allowed=!enforce,Log=log,Reason="temporary exact-IP quarantine",Identity=entry.Identity,RetrySeconds=(int)Math.Ceiling(entry.Until-now),Count=entry.Rejections,Evidence=entry.Evidence};
}}
internal bool Clear(string address){lock(gate){return address!=null&&entries.Remove(address);}}
internal double? PeekDeadline(string address,double now){
lock(gate)return address!=null&&entries.TryGetValue(address,out Entry entry)&&entry.Until>now?(double?)entry.Until:null;
}
internal bool ClearActive(string address,double deadline,double now){
// Removes the entry only if its deadline still equals the one read by PeekDeadline, so a
// quarantine renewed in between is kept.
lock(gate)return address!=null&&deadline>now&&entries.TryGetValue(address,out Entry entry)&&entry.Until==deadline&&entries.Remove(address);
}
internal SecurityQuarantineRow[] Snapshot(SecurityCfg cfg,double now){
lock(gate){
if(cfg==null||cfg.IpQuarantineMode==SecurityMode.Off){entries.Clear();return new SecurityQuarantineRow[0];}
Prune(cfg,now);
return entries.Where(x=>x.Value.Until>now).OrderBy(x=>x.Key).Select(x=>new SecurityQuarantineRow{Address=x.Key,Mode=cfg.IpQuarantineMode==SecurityMode.Enforce?"Enforce":"Observe",ExpiresUtc=DateTime.UtcNow.AddSeconds(x.Value.Until-now),RetrySeconds=(int)Math.Ceiling(x.Value.Until-now),CooldownEpisodes=x.Value.Episodes.Count,RejectedLogins=x.Value.Rejections,DeniedConnections=x.Value.Denied}).ToArray();
}}
internal SecurityIpState[] CaptureState(SecurityCfg cfg,double now,DateTime utc){
lock(gate){
if(cfg.IpQuarantineMode==SecurityMode.Off)return new SecurityIpState[0];
Prune(cfg,now);
var rows=new List<SecurityIpState>();
foreach(var item in entries){
Entry entry=item.Value;Recover(entry,now);
int window=Bound(cfg.IpQuarantineWindowSeconds,300,86400);
// A quarantined entry keeps all its episodes; others keep only those still inside the window, and
// entries with neither are not saved.
var episodes=entry.Episodes.Where(x=>entry.Until>now||now-x.Start<=window).ToArray();
if(entry.Until<=now&&episodes.Length==0)continue;
rows.Add(new SecurityIpState{Address=item.Key,Last=SecurityCheckpointTime.Save(entry.Last,now,utc),Until=entry.Until>now?SecurityCheckpointTime.Save(entry.Until,now,utc):0,LastEpisode=SecurityCheckpointTime.Save(entry.LastEpisode,now,utc),Denied=entry.Denied,Episodes=episodes.Select(x=>new SecurityEpisodeState{Start=SecurityCheckpointTime.Save(x.Start,now,utc),Rejections=x.Rejections}).ToArray()});
}
return rows.ToArray();
}}
internal void RestoreState(SecurityIpState[] rows,SecurityCfg cfg,long captured,double now,DateTime utc){
if(cfg.IpQuarantineMode==SecurityMode.Off)return;
foreach(var row in rows){
// The address must already be in SecurityAdmission.PublicIp form; rows are added as they pass, so
// a later invalid row throws after earlier rows are restored.
if(row==null||row.Address==null||row.Address!=SecurityAdmission.PublicIp(row.Address)||row.Episodes==null||row.Episodes.Length>20||row.Denied<0)throw new InvalidDataException("Invalid quarantine checkpoint.");
SecurityCheckpointTime.Validate(row.Until,captured,24*60*60*2,24*60*60+5);SecurityCheckpointTime.Validate(row.Last,captured,24*60*60*2,5);SecurityCheckpointTime.Validate(row.LastEpisode,captured,24*60*60*2,5);
Entry entry=new Entry{Identity="IQ:"+row.Address,Until=SecurityCheckpointTime.Load(row.Until,now,utc),Last=SecurityCheckpointTime.Load(row.Last,now,utc),LastEpisode=row.LastEpisode==0?double.NegativeInfinity:SecurityCheckpointTime.Load(row.LastEpisode,now,utc),Denied=row.Denied};
// A saved quarantine whose deadline, in UTC ticks, has already passed drops the whole row,
// episodes included.
if(row.Until>0&&row.Until<=utc.Ticks)continue;
double previous=double.NegativeInfinity;
foreach(var item in row.Episodes){
if(item==null||item.Start==0||item.Rejections<1||item.Rejections>100000)throw new InvalidDataException("Invalid quarantine episode.");
SecurityCheckpointTime.Validate(item.Start,captured,24*60*60*2,5);double start=SecurityCheckpointTime.Load(item.Start,now,utc);
// Episode starts must not decrease and may not be later than LastEpisode.
if(start<previous||start>entry.LastEpisode)throw new InvalidDataException("Quarantine episode order mismatch.");
previous=start;
if(entry.Until<=now&&now-start>Bound(cfg.IpQuarantineWindowSeconds,300,86400))continue;
entry.Current=new Episode{Start=start,Rejections=item.Rejections};entry.Episodes.Enqueue(entry.Current);entry.Rejections+=item.Rejections;
}
// Dictionary.Add throws on an address that is already present, whether from the rows or from live
// tracking.
if(entry.Until>now||entry.Episodes.Count>0)entries.Add(row.Address,entry);
}
}
}
}
