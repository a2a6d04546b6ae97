create table {TableName} (LastSequence int not null primary key, ContentId int not null)
