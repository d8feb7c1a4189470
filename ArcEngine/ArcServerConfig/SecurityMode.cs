/*
 * Security setting levels: Off, Observe, or Enforce.
 */
namespace ArcEngine.ArcServerConfig;

public enum SecurityMode { Off, Observe, Enforce }
