/*
 * Holds an empty PublishTalk type next to the other publishers.
 */
namespace ArcEngine.ArcCmds.Publish {
  sealed class PublishTalk {}
}
