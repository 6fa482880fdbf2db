-- FH_ADS on PostgreSQL: the tables and the three procedures that FH_wsWMS calls through the SQL Server stand-in.
-- start.sh loads this file into a new database "FH_ADS" owned by the role of Web.config's connection string.

CREATE TABLE usuarios (
    id_persona serial PRIMARY KEY,
    usuario    text NOT NULL,
    password   text NOT NULL,
    url        text
);

CREATE TABLE ws_sesiones (
    wss_uuid            text PRIMARY KEY,
    id_personausuario   int REFERENCES usuarios
);

CREATE TABLE documentos (
    id_persona   int NOT NULL REFERENCES usuarios,
    id_documento text,
    documento    text,
    entidad      text
);

-- the user whose name and password match; no row when none does
CREATE FUNCTION sp_MELVIFEN_InicioSesionUsuario(opcion int, usuario text, password text)
RETURNS TABLE ("ID_Persona" int) LANGUAGE sql AS $$
    SELECT u.id_persona FROM usuarios u WHERE u.usuario = $2 AND u.password = $3
$$;

CREATE FUNCTION sp_MELVIFEN_WsSesion(Wss_UUID text, ID_PersonaUsuario int DEFAULT NULL)
RETURNS TABLE ("Wss_UUID" text) LANGUAGE sql AS $$
    INSERT INTO ws_sesiones (wss_uuid, id_personausuario) VALUES ($1, $2) RETURNING wss_uuid
$$;

-- 31: alta de documento (Parametro_1 GUID, 2 ID_Documento, 3 documento, 4 entidad)
-- 32: actualizacion de datos de usuario (Parametro_1 GUID, 2 usuario, 3 password, 4 URL)
CREATE FUNCTION sp_MELVIFEN_Wst(Wst int, Parametro_1 text DEFAULT NULL, Parametro_2 text DEFAULT NULL,
                                Parametro_3 text DEFAULT NULL, Parametro_4 text DEFAULT NULL)
RETURNS TABLE ("Error" int, "ErrorDesc" text) LANGUAGE plpgsql AS $$
DECLARE
    persona int;
BEGIN
    SELECT s.id_personausuario INTO persona FROM ws_sesiones s WHERE s.wss_uuid = Parametro_1;
    IF persona IS NULL THEN
        RETURN QUERY SELECT 1, 'Sesion no valida';
    ELSIF Wst = 31 THEN
        INSERT INTO documentos (id_persona, id_documento, documento, entidad)
        VALUES (persona, Parametro_2, Parametro_3, Parametro_4);
        RETURN QUERY SELECT 0, 'Documento registrado';
    ELSIF Wst = 32 THEN
        UPDATE usuarios SET usuario = Parametro_2, password = Parametro_3, url = Parametro_4
        WHERE id_persona = persona;
        RETURN QUERY SELECT 0, 'Usuario actualizado';
    ELSE
        RETURN QUERY SELECT 1, 'Transaccion no valida';
    END IF;
END
$$;
