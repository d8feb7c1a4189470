/*
 * Seven phase names in order, from CacheWait through Output.
 */
namespace ArcEngine.ArcObjs.Ui;

internal enum HistoryPhase { CacheWait, Select, Copy, Save, Sql, Format, Output }
