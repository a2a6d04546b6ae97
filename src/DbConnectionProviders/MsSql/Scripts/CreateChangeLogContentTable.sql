create table {TableName} (ContentId int not null primary key, Content varbinary(max) not null)
