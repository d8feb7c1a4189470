/*
 * Four health levels, Unknown first so the default zero value is Unknown.
 */
namespace ArcInterfaces.Ui {
  public enum HealthStatus {
    Unknown,
    Healthy,
    Warning,
    Failure
  }
}
