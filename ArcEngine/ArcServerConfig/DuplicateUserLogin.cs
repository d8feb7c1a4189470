/*
 * On a second login, either replace the existing session or reject the new one.
 */
namespace ArcEngine.ArcServerConfig;

public enum DuplicateUserLogin { ReplaceExisting, RejectNew }
