create table {TableName} (EntityId int not null primary key, SourceKey nvarchar(max) not null)
