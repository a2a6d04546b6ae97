create table Registry (RegistryKey nvarchar(450) not null primary key, Value nvarchar(max) null, Timestamp nvarchar(50) not null, UpdatedUtcTime datetime not null)
