-- History tables of a new ArClusterDb.sqlite. Batches are separated by GO lines; every column
-- is declared "[Name] TYPE NULL" so SqliteDatabasePreparation.PrepareHistory can check it.
CREATE TABLE [Ann] (
    [To] TEXT NULL,
    [Msg] TEXT NULL,
    [Spotter] TEXT NULL,
    [SpotterCty] TEXT NULL,
    [SpotterState] TEXT NULL,
    [SpotterCont] TEXT NULL,
    [SpotterNode] TEXT NULL,
    [SysopFlag] TEXT NULL,
    [Route] TEXT NULL,
    [Dts] TEXT NULL
);
GO
CREATE TABLE [Dx] (
    [Call] TEXT NULL,
    [Freq] REAL NULL,
    [Mode] TEXT NULL,
    [Cty] TEXT NULL,
    [Grid] TEXT NULL,
    [State] TEXT NULL,
    [Comment] TEXT NULL,
    [Cont] TEXT NULL,
    [CqZone] INTEGER NULL,
    [ItuZone] INTEGER NULL,
    [Band] REAL NULL,
    [Spotter] TEXT NULL,
    [SpotterNode] TEXT NULL,
    [SpotterCty] TEXT NULL,
    [SpotterState] TEXT NULL,
    [SpotterCont] TEXT NULL,
    [Bob] INTEGER NULL,
    [Lotw] INTEGER NULL,
    [Route] TEXT NULL,
    [Dts] TEXT NULL,
    [County] TEXT NULL,
    [ArrlSec] TEXT NULL,
    [ArrlSection] TEXT NULL,
    [Foc] INTEGER NULL,
    [Cq] INTEGER NULL,
    [DtsRx] TEXT NULL,
    [SpotterCqZone] INTEGER NULL,
    [SpotterItuZone] INTEGER NULL,
    [Master] INTEGER NULL,
    [Unique] INTEGER NULL,
    [Top100] INTEGER NULL,
    [Name] TEXT NULL,
    [InCb] INTEGER NULL,
    [Skimmer] INTEGER NULL,
    [SkimCq] INTEGER NULL,
    [SkimDb] INTEGER NULL,
    [TXOffset] INTEGER NULL,
    [SkimWpm] INTEGER NULL,
    [SkimDupe] INTEGER NULL,
    [SkimUnknown] INTEGER NULL,
    [SkimValid] INTEGER NULL,
    [SkimQsy] INTEGER NULL,
    [SkimBusted] INTEGER NULL,
    [SkimFreqQsy] REAL NULL,
    [SkimCtyCnt] INTEGER NULL,
    [DupeKey] TEXT NULL,
    [Atno] INTEGER NULL,
    [BndMode] INTEGER NULL,
    [Buddy] INTEGER NULL,
    [Id] INTEGER NULL
);
GO
CREATE TABLE [Log] (
    [Dts] TEXT NULL,
    [Call] TEXT NULL,
    [Event] TEXT NULL,
    [IoDevice] TEXT NULL,
    [IpAddress] TEXT NULL
);
GO
CREATE TABLE [Mail] (
    [MsgNum] INTEGER NULL,
    [To] TEXT NULL,
    [From] TEXT NULL,
    [ToNode] TEXT NULL,
    [FromNode] TEXT NULL,
    [ToHomeNode] TEXT NULL,
    [Subject] TEXT NULL,
    [Body] TEXT NULL,
    [Size] INTEGER NULL,
    [Status] TEXT NULL,
    [PvtFlag] INTEGER NULL,
    [RtnRcptFlag] INTEGER NULL,
    [Dts] TEXT NULL
);
GO
CREATE TABLE [Talk] (
    [To] TEXT NULL,
    [Msg] TEXT NULL,
    [Spotter] TEXT NULL,
    [SpotterNode] TEXT NULL,
    [RelayTo] TEXT NULL,
    [RelayToCall] TEXT NULL,
    [Route] TEXT NULL,
    [DupeKey] TEXT NULL,
    [Dts] TEXT NULL
);
GO
CREATE TABLE [WWV] (
    [Sfi] INTEGER NULL,
    [A] INTEGER NULL,
    [K] INTEGER NULL,
    [Forecast] TEXT NULL,
    [Spotter] TEXT NULL,
    [SpotterNode] TEXT NULL,
    [Route] TEXT NULL,
    [Dts] TEXT NULL
);
GO
CREATE TABLE [Wx] (
    [To] TEXT NULL,
    [Msg] TEXT NULL,
    [Spotter] TEXT NULL,
    [SpotterCty] TEXT NULL,
    [SpotterState] TEXT NULL,
    [SpotterCont] TEXT NULL,
    [SpotterNode] TEXT NULL,
    [SysopFlag] TEXT NULL,
    [Route] TEXT NULL,
    [Dts] TEXT NULL
);
GO
