-- The object cache's tables: one row per cached object (its key, its owner's remote id and the file
-- that holds its value) and one row per metadata item of an object.
create table if not exists Entry (id integer primary key, key text not null, owner text not null, localPath text not null);
create table if not exists EntryDescriptor (id integer primary key, entryId integer not null, name text not null, value text not null, owner text not null);
create index if not exists EntryKeyOwner on Entry (key, owner);
create index if not exists EntryDescriptorEntry on EntryDescriptor (entryId);
