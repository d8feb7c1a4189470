/*
 * UI connection kinds fixed at 0 to 9 with Unknown at 99, so a default zero value reads as
 * Arc6NodeIn, not Unknown.
 */
namespace ArcInterfaces.Ui
{
  public enum UiConnectType
  { 
        Arc6NodeIn = 0,
        Arc6NodeOut = 1,
        Arc4NodeIn = 2,
        Arc4NodeOut = 3,
        PcxxNodeIn = 4,
        PcxxNodeOut = 5,
        Arc6ClientIn = 6,
        TelnetIn = 7,
        AgwBpqIn = 8,
        SpotSuckerOut = 9,
        Unknown = 99
  };
}
