-- The stand-in Oracle database (MariaDB, sessions in sql_mode=ORACLE): the objects DBLib expects to find there.
create database if not exists dblib;
create user if not exists dblib identified by 'dblib';
grant all on dblib.* to dblib;
use dblib;
set sql_mode = 'ORACLE';

create table if not exists trace (created timestamp(6), name varchar2(200), message clob, hash number(19), ticks number(19),
    operation varchar2(200), iduser number(19), time number(20, 6), "sql" clob, pc clob, exception clob);
create sequence if not exists global_seq;
create sequence if not exists id_gen_seq;

DELIMITER $$
create or replace function id_gen(aEntity varchar2, aObject varchar2) return number as
begin
    return id_gen_seq.nextval;
end;
$$

-- the format elements dd, mm, yyyy, hh24, mi and ss
create or replace function to_date(p_value varchar2, p_format varchar2) return date as
begin
    return str_to_date(p_value, replace(replace(replace(replace(replace(replace(lower(p_format),
        'yyyy', '%Y'), 'hh24', '%H'), 'mi', '%i'), 'mm', '%m'), 'dd', '%d'), 'ss', '%s'));
end;
$$

-- what ALTER SESSION and DBMS_APPLICATION_INFO set is kept per session, and read back by sys_context
create or replace procedure set_session_value(p_name varchar2, p_value varchar2) as
begin
    set @session_context = json_set(coalesce(@session_context, '{}'), concat('$.', upper(p_name)), p_value);
end;
$$

create or replace function sys_context(p_namespace varchar2, p_name varchar2) return varchar2 as
begin
    return json_value(@session_context, concat('$.', upper(p_name)));
end;
$$

create or replace package dbms_application_info as
    procedure set_client_info(client_info varchar2);
    procedure set_module(module_name varchar2, action_name varchar2);
end;
$$

create or replace package body dbms_application_info as
    procedure set_client_info(client_info varchar2) as
    begin
        set_session_value('CLIENT_INFO', client_info);
    end;

    procedure set_module(module_name varchar2, action_name varchar2) as
    begin
        set_session_value('MODULE', module_name);
        set_session_value('ACTION', action_name);
    end;
end;
$$
DELIMITER ;
