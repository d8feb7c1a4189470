/*
 * Two I/O categories, Client (zero, the default) and Server.
 */
namespace ArcInterfaces.Io
{
  public enum IoCategoryType { Client,  Server };
}
