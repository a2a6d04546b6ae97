create table Sequence (Name text not null primary key, Value integer not null)
