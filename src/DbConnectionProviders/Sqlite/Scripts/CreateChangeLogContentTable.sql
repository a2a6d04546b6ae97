create table {TableName} (ContentId int not null primary key, Content blob not null)
