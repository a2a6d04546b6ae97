create table {TableName} (ContentId integer not null primary key, Content bytea not null)
