create table {TableName} (EntityId int not null primary key, SourceKey text not null)
