create table {TableName} (EntityId integer not null primary key, SourceKey text not null)
