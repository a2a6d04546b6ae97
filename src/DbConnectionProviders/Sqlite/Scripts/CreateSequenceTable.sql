create table Sequence (Name text not null primary key, Value int not null)
