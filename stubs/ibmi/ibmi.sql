-- Stand-in for the IBM i objects that the project's SQL reads, in PostgreSQL 15 (loaded by
-- iniciar.sh; safe to load again: data already there is kept). Unquoted names fold to lower case,
-- as the project's SQL does. The spool lines live in SYSTOOLS.SPOOLED_FILE_LINES.

CREATE SCHEMA IF NOT EXISTS qsys2;
CREATE SCHEMA IF NOT EXISTS systools;

CREATE TABLE IF NOT EXISTS qsys2.output_queue_info (
    output_queue_name         varchar(10) NOT NULL,
    output_queue_library_name varchar(10) NOT NULL,
    PRIMARY KEY (output_queue_library_name, output_queue_name)
);

CREATE TABLE IF NOT EXISTS qsys2.output_queue_entries (
    job_name                  varchar(28)  NOT NULL,
    spooled_file_name         varchar(10)  NOT NULL,
    file_number               integer      NOT NULL,
    output_queue_name         varchar(10)  NOT NULL,
    output_queue_library_name varchar(10)  NOT NULL,
    user_name                 varchar(10),
    user_data                 varchar(10),
    user_defined_data         varchar(255),
    form_type                 varchar(10),
    total_pages               integer,
    create_timestamp          timestamp    NOT NULL DEFAULT localtimestamp,
    status                    varchar(15)  NOT NULL DEFAULT 'READY',
    PRIMARY KEY (job_name, spooled_file_name, file_number)
);

CREATE TABLE IF NOT EXISTS systools.spooled_file_lines (
    job_name          varchar(28)  NOT NULL,
    spooled_file_name varchar(10)  NOT NULL,
    file_number       integer      NOT NULL,
    ordinal_position  integer      NOT NULL,
    spooled_data      varchar(400),
    PRIMARY KEY (job_name, spooled_file_name, file_number, ordinal_position)
);

-- The lines of one spool, as SYSTOOLS.SPOOLED_FILE_DATA gives them.
CREATE OR REPLACE FUNCTION systools.spooled_file_data(
    job_name varchar, spooled_file_name varchar, spooled_file_number integer)
RETURNS TABLE (ordinal_position integer, spooled_data varchar)
LANGUAGE sql STABLE AS $$
    SELECT l.ordinal_position, l.spooled_data
    FROM systools.spooled_file_lines l
    WHERE l.job_name = $1 AND l.spooled_file_name = $2 AND l.file_number = $3
$$;

-- Runs the CL commands the project sends, on the spool named by FILE(x) JOB(n/u/j) SPLNBR(k):
-- HLDSPLF, RLSSPLF, DLTSPLF and CHGSPLFA ... OUTQ(LIB/QUEUE).
CREATE OR REPLACE PROCEDURE qsys2.qcmdexc(comando text)
LANGUAGE plpgsql AS $$
DECLARE
    cl      text   := upper(comando);
    verbo   text   := substring(cl from '^\s*(\S+)');
    archivo text   := substring(cl from '\mFILE\(\s*([^)\s]+)\s*\)');
    trabajo text   := substring(cl from '\mJOB\(\s*([^)\s]+)\s*\)');
    numero  int    := substring(cl from '\mSPLNBR\(\s*(\d+)\s*\)')::int;
    outq    text[] := regexp_match(cl, '\mOUTQ\(\s*([^/)\s]+)/([^)\s]+)\s*\)');
    filas   int;
BEGIN
    IF verbo IS NULL OR verbo NOT IN ('HLDSPLF', 'RLSSPLF', 'DLTSPLF', 'CHGSPLFA') THEN
        RAISE EXCEPTION 'Command % not supported: %', verbo, comando;
    END IF;
    IF archivo IS NULL OR trabajo IS NULL OR numero IS NULL THEN
        RAISE EXCEPTION 'FILE, JOB and SPLNBR are required: %', comando;
    END IF;

    IF verbo = 'HLDSPLF' THEN
        UPDATE qsys2.output_queue_entries SET status = 'HELD'
        WHERE job_name = trabajo AND spooled_file_name = archivo AND file_number = numero;
    ELSIF verbo = 'RLSSPLF' THEN
        UPDATE qsys2.output_queue_entries SET status = 'READY'
        WHERE job_name = trabajo AND spooled_file_name = archivo AND file_number = numero;
    ELSIF verbo = 'DLTSPLF' THEN
        DELETE FROM qsys2.output_queue_entries
        WHERE job_name = trabajo AND spooled_file_name = archivo AND file_number = numero;
    ELSE
        IF outq IS NULL THEN
            RAISE EXCEPTION 'CHGSPLFA needs OUTQ(LIBRARY/QUEUE): %', comando;
        END IF;
        IF NOT EXISTS (SELECT 1 FROM qsys2.output_queue_info
                       WHERE output_queue_library_name = outq[1] AND output_queue_name = outq[2]) THEN
            RAISE EXCEPTION 'Output queue %/% not found', outq[1], outq[2];
        END IF;
        UPDATE qsys2.output_queue_entries
        SET output_queue_library_name = outq[1], output_queue_name = outq[2]
        WHERE job_name = trabajo AND spooled_file_name = archivo AND file_number = numero;
    END IF;

    GET DIAGNOSTICS filas = ROW_COUNT;
    IF filas = 0 THEN
        RAISE EXCEPTION 'Spooled file % number % not found in job %', archivo, numero, trabajo;
    END IF;
    IF verbo = 'DLTSPLF' THEN
        DELETE FROM systools.spooled_file_lines
        WHERE job_name = trabajo AND spooled_file_name = archivo AND file_number = numero;
    END IF;
END
$$;
