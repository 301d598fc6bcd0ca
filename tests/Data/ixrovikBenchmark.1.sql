-- A changed copy of the module's first script: its checksum differs from the journalled one.
CREATE TABLE [dbo].[Ixrovik.Benchmark.Changed] ([Id] int NOT NULL);
