/*
 * Normalizes blocked-IP and callsign policy text for an editor preview and saves it. Preview
 * parses the text with IpNetworkList or SecurityCallsignList, splits the result into one row per
 * entry with a readable coverage note, and estimates how many input tokens were merged away. Apply
 * runs Preview on each of the three lists and stores only the normalized text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using ArcEngine.ArcObjs;
using ArcShared.ArcUtils;
namespace ArcEngine.ArcServerConfig
{
 public sealed class SecurityPolicyRow { public string Entry {get;set;} public string Coverage {get;set;} }
 public sealed class SecurityPolicyPreview { public string Text {get;set;} public SecurityPolicyRow[] Rows {get;set;} public int DuplicateCount {get;set;} }
 public static class SecurityPolicyEditor
 {
  public static SecurityPolicyPreview Preview(string text,bool ipRules)
  {
   text=text??"";
   string normalized=ipRules?IpNetworkList.Parse(text).Text:SecurityCallsignList.Parse(text).Text;
   var rows=new List<SecurityPolicyRow>();
   foreach(string raw in normalized.Split(new char[]{'\r','\n',';'},StringSplitOptions.RemoveEmptyEntries))
   {
    string e=raw.Trim();string cov="Base callsign and numeric SSIDs; other protections still apply.";
    if(ipRules)
    {
     // Each normalized IP entry is expected in address/bits form.
     string[] p=e.Split('/');IPAddress ip=IPAddress.Parse(p[0]);int bits=int.Parse(p[1]);int total=ip.GetAddressBytes().Length*8;
     byte[] b=ip.GetAddressBytes();for(int i=0;i<b.Length;i++){int rem=bits-i*8;if(rem<=0)b[i]=255;else if(rem<8)b[i]|=(byte)(255>>rem);}
     // IPv4 shows the exact count, such as 256 for /24; IPv6 shows a power of two, because the
     // count can be too large.
     cov=total!=bits?ip+" through "+new IPAddress(b)+" ("+(total==32?Math.Pow(2,total-bits).ToString("0",CultureInfo.InvariantCulture):"2^"+(total-bits))+" addresses)":"One address: "+ip;
    }
    rows.Add(new SecurityPolicyRow{Entry=e,Coverage=cov});
   }
   // Counts the raw input tokens, ignoring text after # for IP rules; tokens beyond the normalized
   // row count are reported as duplicates, never below zero.
   int tokens=text.Split('\n').Sum(line=>(ipRules?line.Split('#')[0]:line).Split(new char[]{' ','\t','\r',';',','},StringSplitOptions.RemoveEmptyEntries).Length);
   return new SecurityPolicyPreview{Text=normalized,Rows=rows.ToArray(),DuplicateCount=Math.Max(0,tokens-rows.Count)};
  }
  public static void Apply(SecurityCfg cfg,string blocked,string registered,string trusted)
  {
   if(cfg==null)throw new ArgumentNullException("cfg");
   var ip=Preview(blocked,true);var reg=Preview(registered,false);var trust=Preview(trusted,false);
   cfg.BlockedIps=ip.Text;cfg.RegisteredCallsigns=reg.Text;cfg.TrustedCallsigns=trust.Text;
  }
 }
}
