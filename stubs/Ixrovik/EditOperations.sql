-- The AI-agent platform stand-in's create script for its edit history, run by the site at start.
IF OBJECT_ID(N'[dbo].[Ixrovik.EditOperations]', N'U') IS NULL
CREATE TABLE [dbo].[Ixrovik.EditOperations] (
    [Id] nvarchar(200) NOT NULL PRIMARY KEY,
    [SessionId] uniqueidentifier NOT NULL,
    [AgentId] nvarchar(64) NULL,
    [Type] nvarchar(64) NOT NULL,
    [UserName] nvarchar(256) NULL,
    [UserAi] bit NOT NULL,
    [ItemStore] nvarchar(450) NULL,
    [ItemId] uniqueidentifier NOT NULL,
    [Language] nvarchar(50) NULL,
    [Version] int NOT NULL,
    [MainItemPath] nvarchar(max) NULL,
    [FieldId] uniqueidentifier NULL,
    [FieldName] nvarchar(256) NULL,
    [Date] datetime2 NOT NULL,
    [OldValue] nvarchar(max) NULL,
    [Value] nvarchar(max) NULL,
    [Undone] bit NOT NULL,
    [UndoDate] datetime2 NULL,
    [Title] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL
);
