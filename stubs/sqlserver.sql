-- The stand-in SQL Server database (PostgreSQL behind stubs/SqlServer): the objects DBLib expects to find there,
-- and the T-SQL built-ins that SQLLib's own SQL uses. Run as the postgres superuser.
select 'create role dblib login password ''dblib''' where not exists (select from pg_roles where rolname = 'dblib') \gexec
select 'create database dblib owner dblib' where not exists (select from pg_database where datname = 'dblib') \gexec
\connect dblib
set role dblib;

create table if not exists trace (created timestamp, name varchar(200), message text, hash bigint, ticks bigint,
    operation varchar(200), iduser bigint, time numeric(20, 6), sql text, pc text, exception text);
create sequence if not exists id_gen_seq;

create or replace function id_gen(aENTITY text, aOBJECT text) returns bigint language sql as $$ select nextval('id_gen_seq') $$;
create or replace function getdate() returns timestamp language sql as $$ select clock_timestamp()::timestamp $$;
create or replace function isnull(a anycompatible, b anycompatible) returns anycompatible language sql as $$ select coalesce(a, b) $$;

-- T-SQL's + joins strings (also as a prefix) and adds days to a datetime; datetime is a type name
select 'create domain datetime as timestamp' where to_regtype('datetime') is null \gexec
create or replace function tsql_plus(s text) returns text language sql as $$ select s $$;
create or replace function tsql_add_days(d timestamp, days numeric) returns timestamp language sql as $$ select d + days * interval '1 day' $$;
select 'create operator + (leftarg = text, rightarg = text, function = textcat)' where to_regoperator('+(text,text)') is null \gexec
select 'create operator + (rightarg = text, function = tsql_plus)' where to_regoperator('+(none,text)') is null \gexec
select 'create operator + (leftarg = timestamp, rightarg = numeric, function = tsql_add_days)' where to_regoperator('+(timestamp,numeric)') is null \gexec
