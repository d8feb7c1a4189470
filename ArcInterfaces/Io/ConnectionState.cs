/*
 * Four connection stages; Idle is zero, so a default value is Idle.
 */
namespace ArcInterfaces.Io {
  public enum ConnectionState {
    Idle,
    CallsignRequest,
    CallsignValidation,
    Connected
  }
}
