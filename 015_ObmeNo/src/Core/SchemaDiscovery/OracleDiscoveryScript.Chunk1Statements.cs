/*
 * Holds Oracle schema-discovery SQL as static strings; a caller elsewhere must execute it. The
 * statement array yields independent result sets, each tagged with a literal ResultSet column.
 * Together they profile the session, list target fields, and score tables and views outside the
 * excluded owners by name patterns. They also report columns, keys, indexes, sample picks and
 * location coverage. The PL/SQL block repeats the target selection and returns up to 25 rows per
 * picked object through DBMS_SQL.RETURN_RESULT. Hint patterns, weights and pick limits are copied
 * into each statement, so an edit must reach every copy to keep RoleGuess and SampleOrder
 * consistent.
 */
namespace ObmeNo.Core.SchemaDiscovery;

public static partial class OracleDiscoveryScript
{
    /// <summary>
    /// Scores add points per column, so name matches grow with column count. role_guess tests
    /// notes, responders, personnel, lookup, then incident, so incident loses every tie. Example:
    /// CAD.CALL_NOTES with NOTE_TEXT and CALL_ID scores incident 8+8 for the name, plus 3 and 5
    /// (SysId hint) for CALL_ID, giving 24. Its notes score is 10+10 for the name, plus 6 and 5
    /// (Note hint) for NOTE_TEXT, giving 31, so it becomes notes_or_narratives. The manifest keeps
    /// 4 incident, 3 note, 3 responder, 3 personnel and 6 lookup picks. Lookup picks must have
    /// 50000 or fewer estimated rows. Each object keeps only its earliest role.
    /// </summary>
    public static readonly string[] Chunk1Statements = new[]
    {
        """
        SELECT
            'database_context' AS ResultSet,
            SYS_CONTEXT('USERENV', 'DB_NAME') AS DatabaseName,
            SYS_CONTEXT('USERENV', 'DB_UNIQUE_NAME') AS DatabaseUniqueName,
            SYS_CONTEXT('USERENV', 'INSTANCE_NAME') AS InstanceName,
            SYS_CONTEXT('USERENV', 'SERVER_HOST') AS ServerHost,
            SYS_CONTEXT('USERENV', 'CURRENT_SCHEMA') AS CurrentSchema,
            SYS_CONTEXT('USERENV', 'SESSION_USER') AS SessionUser,
            (
                SELECT MIN(version)
                FROM product_component_version
                -- Oracle renamed the product string starting with the 26ai release
                -- ("Oracle Database..." -> "Oracle AI Database..."); match both.
                WHERE product LIKE 'Oracle%Database%'
            ) AS OracleVersion,
            CURRENT_TIMESTAMP AS CollectedAtLocalTime,
            SYS_EXTRACT_UTC(SYSTIMESTAMP) AS CollectedAtUtcTime,
            25 AS SampleRowsPerObject
        FROM dual
        """,

        """
        SELECT
            'sollevia_target_fields' AS ResultSet,
            TargetArea,
            FieldName,
            Notes
        FROM (
            SELECT 'Incident' AS TargetArea, 'SysId' AS FieldName, 'Stable source-system incident/call/event primary key. Required for de-duplication.' AS Notes FROM dual
            UNION ALL SELECT 'Incident', 'Number', 'Human-facing CAD incident, event, or call number.' FROM dual
            UNION ALL SELECT 'Incident', 'CaseNumber', 'Report/case/OCA number when different from the CAD incident number.' FROM dual
            UNION ALL SELECT 'Incident', 'IncidentType', 'Final/current call type, nature, problem, or event type.' FROM dual
            UNION ALL SELECT 'Incident', 'InitialIncidentType', 'Original call type before reclassification.' FROM dual
            UNION ALL SELECT 'Incident', 'InitialLocation', 'Original location before updates.' FROM dual
            UNION ALL SELECT 'Incident', 'CallerNumber', 'Caller callback phone number.' FROM dual
            UNION ALL SELECT 'Incident', 'CallerName', 'Reporting party or caller name.' FROM dual
            UNION ALL SELECT 'Incident', 'Agency', 'Agency, department, jurisdiction, or ORI.' FROM dual
            UNION ALL SELECT 'Incident', 'AgencyType', 'Law/fire/EMS/service class when available.' FROM dual
            UNION ALL SELECT 'Incident', 'IncidentDate', 'Primary incident/create/open time.' FROM dual
            UNION ALL SELECT 'Incident', 'Disposition', 'Close code, disposition code, or final outcome.' FROM dual
            UNION ALL SELECT 'Incident', 'Location', 'Current/full incident address or location.' FROM dual
            UNION ALL SELECT 'Incident', 'LocationName', 'Named place, commonplace, landmark, or facility tied to the incident location.' FROM dual
            UNION ALL SELECT 'Incident', 'StreetNumber', 'Street number / house number / address number portion of the location.' FROM dual
            UNION ALL SELECT 'Incident', 'StreetName', 'Street name / road / highway portion of the location.' FROM dual
            UNION ALL SELECT 'Incident', 'Apartment', 'Apartment, suite, room, unit, or sub-address portion of the location.' FROM dual
            UNION ALL SELECT 'Incident', 'Building', 'Building identifier or tower name for the incident location.' FROM dual
            UNION ALL SELECT 'Incident', 'Floor', 'Floor, level, or story for the incident location.' FROM dual
            UNION ALL SELECT 'Incident', 'City', 'City for the incident location.' FROM dual
            UNION ALL SELECT 'Incident', 'Municipality', 'Municipality, township, borough, or jurisdiction for the incident location.' FROM dual
            UNION ALL SELECT 'Incident', 'State', 'State or province for the incident location.' FROM dual
            UNION ALL SELECT 'Incident', 'Zip', 'ZIP or postal code for the incident location.' FROM dual
            UNION ALL SELECT 'Incident', 'Subdivision', 'Subdivision, neighborhood, or development name for the incident location.' FROM dual
            UNION ALL SELECT 'Incident', 'CrossStreet1', 'First cross street for the incident location.' FROM dual
            UNION ALL SELECT 'Incident', 'CrossStreet2', 'Second cross street for the incident location.' FROM dual
            UNION ALL SELECT 'Incident', 'MapPage', 'Map page, grid, atlas page, or similar map reference.' FROM dual
            UNION ALL SELECT 'Incident', 'County', 'County for the incident location.' FROM dual
            UNION ALL SELECT 'Incident', 'AdditionalIncidentFields', 'Connector-specific extension fields, including directional/location components that do not fit the built-in location fields.' FROM dual
            UNION ALL SELECT 'Incident', 'Priority', 'Priority/grade/response level.' FROM dual
            UNION ALL SELECT 'Incident', 'Latitude', 'Latitude, preferably decimal degrees.' FROM dual
            UNION ALL SELECT 'Incident', 'Longitude', 'Longitude, preferably decimal degrees.' FROM dual
            UNION ALL SELECT 'Incident', 'CallPosition', 'PSAP position, workstation, terminal, or desk.' FROM dual
            UNION ALL SELECT 'Incident', 'CallTakerId', 'Call taker/user/login ID.' FROM dual
            UNION ALL SELECT 'Incident', 'CallTakerName', 'Call taker/user display name.' FROM dual
            UNION ALL SELECT 'Incident', 'CallSource', '911, admin, radio, walk-in, phone, self-initiated, etc.' FROM dual
            UNION ALL SELECT 'Incident', 'CallReceivedTime', 'Time the call was received/created.' FROM dual
            UNION ALL SELECT 'Incident', 'CallPickupTime', 'Time the call was answered/picked up.' FROM dual
            UNION ALL SELECT 'Incident', 'CallHangupTime', 'Time the call ended/hung up.' FROM dual
            UNION ALL SELECT 'Incident', 'ClosedAt', 'Closed/cleared/completed timestamp used for polling.' FROM dual
            UNION ALL SELECT 'Incident', 'DispatchQueueAt', 'Time entered dispatch queue or pending dispatch.' FROM dual
            UNION ALL SELECT 'Incident', 'AdditionalContext', 'Useful extra text/context not covered by other fields.' FROM dual
            UNION ALL SELECT 'Incident', 'ResponseArea', 'Beat, district, zone, area, sector, or response area.' FROM dual
            UNION ALL SELECT 'Incident', 'RadioChannel', 'Radio channel/talkgroup when available.' FROM dual
            UNION ALL SELECT 'Incident', 'RelatedSysId', 'Linked/parent/child incident key.' FROM dual
            UNION ALL SELECT 'Incident', 'RelatedIncidentType', 'Linked/parent/child incident type.' FROM dual
            UNION ALL SELECT 'Notes', 'NoteId', 'Stable narrative/comment/note primary key.' FROM dual
            UNION ALL SELECT 'Notes', 'IncidentId', 'Foreign key back to source incident SysId.' FROM dual
            UNION ALL SELECT 'Notes', 'Note', 'Narrative/comment/note text.' FROM dual
            UNION ALL SELECT 'Notes', 'NoteBy', 'User/person/unit that entered the note.' FROM dual
            UNION ALL SELECT 'Notes', 'NoteAt', 'Time the note was entered.' FROM dual
            UNION ALL SELECT 'Responders', 'PersonnelId', 'Responder/personnel/badge/employee ID.' FROM dual
            UNION ALL SELECT 'Responders', 'UnitName', 'Unit identifier.' FROM dual
            UNION ALL SELECT 'Responders', 'DispatchedBy', 'Dispatcher/user that dispatched the unit.' FROM dual
            UNION ALL SELECT 'Responders', 'DispatchedAt', 'Unit dispatched timestamp.' FROM dual
            UNION ALL SELECT 'Responders', 'EnrouteAt', 'Unit enroute timestamp.' FROM dual
            UNION ALL SELECT 'Responders', 'ArrivedAt', 'Unit arrived timestamp.' FROM dual
            UNION ALL SELECT 'Responders', 'ClearedAt', 'Unit cleared timestamp.' FROM dual
        )
        ORDER BY TargetArea, FieldName

        -- Shared metadata CTE
        -- Repeated intentionally because Oracle does not share CTEs across statements
        -- and this script avoids creating permanent or temporary schema objects.
        """,

        """
        WITH objects AS (
            SELECT
                ao.object_id,
                ao.owner AS schema_name,
                ao.object_name,
                'TABLE' AS object_type,
                at.num_rows AS approx_rows
            FROM all_objects ao
            INNER JOIN all_tables at
                ON at.owner = ao.owner
               AND at.table_name = ao.object_name
            WHERE ao.object_type = 'TABLE'
              AND ao.generated = 'N'
              AND ao.owner NOT LIKE 'APEX\_%' ESCAPE '\'
              AND ao.owner NOT IN (
                  'ANONYMOUS', 'APPQOSSYS', 'AUDSYS', 'CTXSYS', 'DBSNMP', 'DVF', 'DVSYS',
                  'FLOWS_FILES', 'GGSYS', 'GSMADMIN_INTERNAL', 'GSMCATUSER', 'GSMUSER',
                  'LBACSYS', 'MDSYS', 'OJVMSYS', 'OLAPSYS', 'ORACLE_OCM', 'ORDDATA',
                  'ORDSYS', 'OUTLN', 'PUBLIC', 'REMOTE_SCHEDULER_AGENT', 'SYS',
                  'SYSBACKUP', 'SYSDG', 'SYSKM', 'SYSTEM', 'WMSYS', 'XDB'
              )
              AND ao.object_name NOT LIKE 'BIN$%'
              AND NVL(at.nested, 'NO') = 'NO'
              AND NVL(at.secondary, 'N') = 'N'
            UNION ALL
            SELECT
                ao.object_id,
                ao.owner AS schema_name,
                ao.object_name,
                'VIEW' AS object_type,
                CAST(NULL AS NUMBER) AS approx_rows
            FROM all_objects ao
            INNER JOIN all_views av
                ON av.owner = ao.owner
               AND av.view_name = ao.object_name
            WHERE ao.object_type = 'VIEW'
              AND ao.generated = 'N'
              AND ao.owner NOT LIKE 'APEX\_%' ESCAPE '\'
              AND ao.owner NOT IN (
                  'ANONYMOUS', 'APPQOSSYS', 'AUDSYS', 'CTXSYS', 'DBSNMP', 'DVF', 'DVSYS',
                  'FLOWS_FILES', 'GGSYS', 'GSMADMIN_INTERNAL', 'GSMCATUSER', 'GSMUSER',
                  'LBACSYS', 'MDSYS', 'OJVMSYS', 'OLAPSYS', 'ORACLE_OCM', 'ORDDATA',
                  'ORDSYS', 'OUTLN', 'PUBLIC', 'REMOTE_SCHEDULER_AGENT', 'SYS',
                  'SYSBACKUP', 'SYSDG', 'SYSKM', 'SYSTEM', 'WMSYS', 'XDB'
              )
              AND ao.object_name NOT LIKE 'BIN$%'
        ),
        columns_base AS (
            SELECT
                o.object_id,
                o.schema_name,
                o.object_name,
                o.schema_name || '.' || o.object_name AS full_name,
                LOWER(o.schema_name || '.' || o.object_name) AS full_name_lower,
                o.object_type,
                c.column_id,
                c.column_name,
                LOWER(c.column_name) AS column_name_lower,
                c.data_type,
                c.data_length AS max_length,
                c.data_precision AS numeric_precision,
                c.data_scale AS numeric_scale,
                CASE WHEN c.nullable = 'Y' THEN 1 ELSE 0 END AS is_nullable,
                CASE WHEN idc.column_name IS NOT NULL THEN 1 ELSE 0 END AS is_identity,
                CASE WHEN c.virtual_column = 'YES' THEN 1 ELSE 0 END AS is_computed
            FROM objects o
            INNER JOIN all_tab_cols c
                ON c.owner = o.schema_name
               AND c.table_name = o.object_name
               AND c.hidden_column = 'NO'
            LEFT JOIN all_tab_identity_cols idc
                ON idc.owner = c.owner
               AND idc.table_name = c.table_name
               AND idc.column_name = c.column_name
        ),
        column_hints_raw AS (
            SELECT
                cb.*,
                CASE WHEN cb.column_name_lower IN ('id', 'callid', 'incidentid', 'eventid', 'cadid', 'cfsid', 'callkey')
                       OR cb.column_name_lower LIKE '%incident%id%'
                       OR cb.column_name_lower LIKE '%event%id%'
                       OR cb.column_name_lower LIKE '%call%id%'
                       OR cb.column_name_lower LIKE '%recordserial%' THEN ', SysId/IncidentId' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%incident%num%'
                       OR cb.column_name_lower LIKE '%event%num%'
                       OR cb.column_name_lower LIKE '%call%num%'
                       OR cb.column_name_lower LIKE '%cfs%'
                       OR cb.column_name_lower LIKE '%cad%number%'
                       OR cb.column_name_lower IN ('number', 'num1') THEN ', Number' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%case%'
                       OR cb.column_name_lower LIKE '%report%'
                       OR cb.column_name_lower LIKE '%oca%' THEN ', CaseNumber' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%type%'
                       OR cb.column_name_lower LIKE '%nature%'
                       OR cb.column_name_lower LIKE '%problem%'
                       OR cb.column_name_lower LIKE '%class%'
                       OR cb.column_name_lower LIKE '%offense%' THEN ', IncidentType/AgencyType' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%initial%'
                       OR cb.column_name_lower LIKE '%original%' THEN ', InitialIncidentType/InitialLocation' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%caller%'
                       OR cb.column_name_lower LIKE '%phone%'
                       OR cb.column_name_lower LIKE '%callback%'
                       OR cb.column_name_lower LIKE '%rp%' THEN ', CallerName/CallerNumber' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%agency%'
                       OR cb.column_name_lower LIKE '%jurisdiction%'
                       OR cb.column_name_lower LIKE '%department%'
                       OR cb.column_name_lower LIKE '%ori%' THEN ', Agency/AgencyType' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%disposition%'
                       OR cb.column_name_lower LIKE '%close%code%'
                       OR cb.column_name_lower LIKE '%cancel%reason%'
                       OR cb.column_name_lower LIKE '%outcome%' THEN ', Disposition' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%address%'
                       OR cb.column_name_lower LIKE '%location%'
                       OR cb.column_name_lower LIKE '%locdesc%'
                       OR cb.column_name_lower LIKE '%fulladdr%'
                       OR cb.column_name_lower LIKE '%full_addr%' THEN ', Location/InitialLocation' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%commonplace%'
                       OR cb.column_name_lower LIKE '%place%'
                       OR cb.column_name_lower LIKE '%premise%'
                       OR cb.column_name_lower LIKE '%landmark%'
                       OR cb.column_name_lower LIKE '%facility%'
                       OR cb.column_name_lower LIKE '%businessname%'
                       OR cb.column_name_lower LIKE '%locationname%' THEN ', LocationName' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%streetnum%'
                       OR cb.column_name_lower LIKE '%streetno%'
                       OR cb.column_name_lower LIKE '%housenum%'
                       OR cb.column_name_lower LIKE '%house%num%'
                       OR cb.column_name_lower LIKE '%addrnum%'
                       OR cb.column_name_lower LIKE '%addressnum%' THEN ', StreetNumber' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%streetname%'
                       OR cb.column_name_lower LIKE '%roadname%'
                       OR cb.column_name_lower LIKE '%addrstreet%'
                       OR cb.column_name_lower LIKE '%addressstreet%'
                       OR (cb.column_name_lower LIKE '%street%' AND cb.column_name_lower NOT LIKE '%streetnum%' AND cb.column_name_lower NOT LIKE '%streetno%' AND cb.column_name_lower NOT LIKE '%crossstreet%')
                       OR cb.column_name_lower LIKE '%road%'
                       OR cb.column_name_lower LIKE '%highway%' THEN ', StreetName' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%apartment%'
                       OR cb.column_name_lower LIKE '%apt%'
                       OR cb.column_name_lower LIKE '%suite%'
                       OR cb.column_name_lower LIKE '%unit%'
                       OR cb.column_name_lower LIKE '%room%'
                       OR cb.column_name_lower LIKE '%subaddr%' THEN ', Apartment' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%building%'
                       OR cb.column_name_lower LIKE '%bldg%'
                       OR cb.column_name_lower LIKE '%tower%' THEN ', Building' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%floor%'
                       OR cb.column_name_lower LIKE '%level%'
                       OR cb.column_name_lower LIKE '%story%' THEN ', Floor' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%city%'
                       OR cb.column_name_lower LIKE '%town%' THEN ', City' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%municip%'
                       OR cb.column_name_lower LIKE '%township%'
                       OR cb.column_name_lower LIKE '%borough%'
                       OR cb.column_name_lower LIKE '%boro%'
                       OR cb.column_name_lower LIKE '%jurisdiction%' THEN ', Municipality' ELSE '' END ||
                CASE WHEN cb.column_name_lower = 'state'
                       OR cb.column_name_lower LIKE '%province%'
                       OR cb.column_name_lower LIKE '%statecode%' THEN ', State' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%zip%'
                       OR cb.column_name_lower LIKE '%postal%' THEN ', Zip' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%subdivision%'
                       OR cb.column_name_lower LIKE '%neighborhood%'
                       OR cb.column_name_lower LIKE '%neighbourhood%'
                       OR cb.column_name_lower LIKE '%development%' THEN ', Subdivision' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%crossstreet1%'
                       OR cb.column_name_lower LIKE '%cross_street_1%'
                       OR cb.column_name_lower LIKE '%xstreet1%'
                       OR cb.column_name_lower LIKE '%intersect1%'
                       OR cb.column_name_lower LIKE '%fromstreet%' THEN ', CrossStreet1' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%crossstreet2%'
                       OR cb.column_name_lower LIKE '%cross_street_2%'
                       OR cb.column_name_lower LIKE '%xstreet2%'
                       OR cb.column_name_lower LIKE '%intersect2%'
                       OR cb.column_name_lower LIKE '%tostreet%' THEN ', CrossStreet2' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%mappage%'
                       OR cb.column_name_lower LIKE '%map_page%'
                       OR cb.column_name_lower LIKE '%mapgrid%'
                       OR cb.column_name_lower LIKE '%map_grid%'
                       OR cb.column_name_lower LIKE '%atlas%'
                       OR cb.column_name_lower LIKE '%grid%' THEN ', MapPage' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%county%' THEN ', County' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%predir%'
                       OR cb.column_name_lower LIKE '%pre_dir%'
                       OR cb.column_name_lower LIKE '%postdir%'
                       OR cb.column_name_lower LIKE '%post_dir%'
                       OR cb.column_name_lower LIKE '%directional%'
                       OR cb.column_name_lower LIKE '%quadrant%'
                       OR cb.column_name_lower LIKE '%compass%'
                       OR cb.column_name_lower LIKE '%fromto%'
                       OR cb.column_name_lower LIKE '%intersectdir%' THEN ', AdditionalIncidentFields (directional/location component)' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%lat%' THEN ', Latitude' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%lon%'
                       OR cb.column_name_lower LIKE '%lng%' THEN ', Longitude' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%priority%'
                       OR cb.column_name_lower LIKE '%grade%' THEN ', Priority' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%position%'
                       OR cb.column_name_lower LIKE '%workstation%'
                       OR cb.column_name_lower LIKE '%terminal%'
                       OR cb.column_name_lower LIKE '%desk%' THEN ', CallPosition' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%taker%'
                       OR cb.column_name_lower LIKE '%operator%'
                       OR cb.column_name_lower LIKE '%entereduser%'
                       OR cb.column_name_lower LIKE '%entered_by%'
                       OR cb.column_name_lower LIKE '%createdby%' THEN ', CallTakerId/CallTakerName/NoteBy' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%source%'
                       OR cb.column_name_lower LIKE '%origin%' THEN ', CallSource' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%received%'
                       OR cb.column_name_lower LIKE '%recv%'
                       OR cb.column_name_lower LIKE '%created%'
                       OR cb.column_name_lower LIKE '%create%'
                       OR cb.column_name_lower LIKE '%opened%'
                       OR cb.column_name_lower LIKE '%entered%' THEN ', IncidentDate/CallReceivedTime/NoteAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%pickup%'
                       OR cb.column_name_lower LIKE '%answer%' THEN ', CallPickupTime' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%hangup%'
                       OR cb.column_name_lower LIKE '%disconnect%' THEN ', CallHangupTime' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%closed%'
                       OR cb.column_name_lower LIKE '%cleared%'
                       OR cb.column_name_lower LIKE '%complete%'
                       OR cb.column_name_lower LIKE '%finished%' THEN ', ClosedAt/ClearedAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%queue%'
                       OR cb.column_name_lower LIKE '%pending%' THEN ', DispatchQueueAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%beat%'
                       OR cb.column_name_lower LIKE '%district%'
                       OR cb.column_name_lower LIKE '%zone%'
                       OR cb.column_name_lower LIKE '%sector%'
                       OR cb.column_name_lower LIKE '%area%' THEN ', ResponseArea' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%radio%'
                       OR cb.column_name_lower LIKE '%channel%'
                       OR cb.column_name_lower LIKE '%talkgroup%' THEN ', RadioChannel' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%parent%'
                       OR cb.column_name_lower LIKE '%child%'
                       OR cb.column_name_lower LIKE '%related%'
                       OR cb.column_name_lower LIKE '%linked%'
                       OR cb.column_name_lower LIKE '%master%' THEN ', RelatedSysId/RelatedIncidentType' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%narrative%'
                       OR cb.column_name_lower LIKE '%note%'
                       OR cb.column_name_lower LIKE '%comment%'
                       OR cb.column_name_lower LIKE '%remark%'
                       OR cb.column_name_lower LIKE '%description%' THEN ', Note/AdditionalContext' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%unit%' THEN ', UnitName' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%personnel%'
                       OR cb.column_name_lower LIKE '%employee%'
                       OR cb.column_name_lower LIKE '%badge%'
                       OR cb.column_name_lower LIKE '%officer%'
                       OR cb.column_name_lower LIKE '%responder%' THEN ', PersonnelId' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%dispatch%' THEN ', DispatchedBy/DispatchedAt/DispatchQueueAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%enroute%'
                       OR cb.column_name_lower LIKE '%en_route%' THEN ', EnrouteAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%arriv%' THEN ', ArrivedAt' ELSE '' END AS sollevia_field_hints_raw,
                CASE WHEN cb.column_name_lower LIKE '%incident%'
                       OR cb.column_name_lower LIKE '%call%'
                       OR cb.column_name_lower LIKE '%event%'
                       OR cb.column_name_lower LIKE '%cfs%'
                       OR cb.column_name_lower LIKE '%cad%'
                       OR cb.column_name_lower LIKE '%address%'
                       OR cb.column_name_lower LIKE '%location%'
                       OR cb.column_name_lower LIKE '%street%'
                       OR cb.column_name_lower LIKE '%city%'
                       OR cb.column_name_lower LIKE '%county%'
                       OR cb.column_name_lower LIKE '%zip%'
                       OR cb.column_name_lower LIKE '%cross%'
                       OR cb.column_name_lower LIKE '%intersect%' THEN ', Incident' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%narrative%'
                       OR cb.column_name_lower LIKE '%note%'
                       OR cb.column_name_lower LIKE '%comment%'
                       OR cb.column_name_lower LIKE '%remark%' THEN ', Notes' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%unit%'
                       OR cb.column_name_lower LIKE '%dispatch%'
                       OR cb.column_name_lower LIKE '%enroute%'
                       OR cb.column_name_lower LIKE '%arriv%'
                       OR cb.column_name_lower LIKE '%clear%' THEN ', Responders' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%user%'
                       OR cb.column_name_lower LIKE '%personnel%'
                       OR cb.column_name_lower LIKE '%employee%'
                       OR cb.column_name_lower LIKE '%badge%'
                       OR cb.column_name_lower LIKE '%officer%' THEN ', Personnel/User' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%code%'
                       OR cb.column_name_lower LIKE '%lookup%'
                       OR cb.column_name_lower LIKE '%description%'
                       OR cb.column_name_lower LIKE '%name%' THEN ', Lookup' ELSE '' END AS column_role_hints_raw
            FROM columns_base cb
        ),
        column_hints AS (
            SELECT
                chr.object_id,
                chr.schema_name,
                chr.object_name,
                chr.full_name,
                chr.full_name_lower,
                chr.object_type,
                chr.column_id,
                chr.column_name,
                chr.column_name_lower,
                chr.data_type,
                chr.max_length,
                chr.numeric_precision,
                chr.numeric_scale,
                chr.is_nullable,
                chr.is_identity,
                chr.is_computed,
                LTRIM(chr.sollevia_field_hints_raw, ', ') AS sollevia_field_hints,
                LTRIM(chr.column_role_hints_raw, ', ') AS column_role_hints
            FROM column_hints_raw chr
        ),
        object_scores_base AS (
            SELECT
                c.object_id,
                c.schema_name,
                c.object_name,
                c.full_name,
                c.full_name_lower,
                c.object_type,
                COUNT(*) AS column_count,
                MAX(o.approx_rows) AS approx_rows,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%incident%' OR c.full_name_lower LIKE '%call%' OR c.full_name_lower LIKE '%event%' OR c.full_name_lower LIKE '%cfs%' THEN 8 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%incident%' OR c.column_name_lower LIKE '%call%' OR c.column_name_lower LIKE '%event%' OR c.column_name_lower LIKE '%cfs%' THEN 3 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%SysId%' OR c.sollevia_field_hints LIKE '%Number%' OR c.sollevia_field_hints LIKE '%IncidentDate%' OR c.sollevia_field_hints LIKE '%ClosedAt%' THEN 5 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%Location%' OR c.sollevia_field_hints LIKE '%Disposition%' OR c.sollevia_field_hints LIKE '%Agency%' OR c.sollevia_field_hints LIKE '%Caller%' THEN 4 ELSE 0 END) AS incident_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%narrative%' OR c.full_name_lower LIKE '%note%' OR c.full_name_lower LIKE '%comment%' OR c.full_name_lower LIKE '%remark%' THEN 10 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%narrative%' OR c.column_name_lower LIKE '%note%' OR c.column_name_lower LIKE '%comment%' OR c.column_name_lower LIKE '%remark%' THEN 6 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%Note%' THEN 5 ELSE 0 END) AS note_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%unit%' OR c.full_name_lower LIKE '%dispatch%' OR c.full_name_lower LIKE '%responder%' THEN 10 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%unit%' OR c.column_name_lower LIKE '%dispatch%' OR c.column_name_lower LIKE '%enroute%' OR c.column_name_lower LIKE '%arriv%' OR c.column_name_lower LIKE '%clear%' THEN 5 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%UnitName%' OR c.sollevia_field_hints LIKE '%DispatchedAt%' OR c.sollevia_field_hints LIKE '%EnrouteAt%' OR c.sollevia_field_hints LIKE '%ArrivedAt%' OR c.sollevia_field_hints LIKE '%ClearedAt%' THEN 5 ELSE 0 END) AS responder_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%user%' OR c.full_name_lower LIKE '%personnel%' OR c.full_name_lower LIKE '%employee%' OR c.full_name_lower LIKE '%officer%' THEN 10 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%user%' OR c.column_name_lower LIKE '%personnel%' OR c.column_name_lower LIKE '%employee%' OR c.column_name_lower LIKE '%badge%' OR c.column_name_lower LIKE '%officer%' OR c.column_name_lower LIKE '%login%' THEN 5 ELSE 0 END) AS personnel_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%code%' OR c.full_name_lower LIKE '%lookup%' OR c.full_name_lower LIKE '%type%' OR c.full_name_lower LIKE '%disposition%' THEN 8 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower IN ('code', 'description', 'name', 'type')
                          OR c.column_name_lower LIKE '%code%'
                          OR c.column_name_lower LIKE '%description%'
                          OR c.column_name_lower LIKE '%lookup%'
                          OR c.column_name_lower LIKE '%name%' THEN 4 ELSE 0 END) AS lookup_score
            FROM column_hints c
            INNER JOIN objects o
                ON o.object_id = c.object_id
            GROUP BY
                c.object_id,
                c.schema_name,
                c.object_name,
                c.full_name,
                c.full_name_lower,
                c.object_type
        ),
        object_scores AS (
            SELECT
                osb.object_id,
                osb.schema_name,
                osb.object_name,
                osb.full_name,
                osb.full_name_lower,
                osb.object_type,
                osb.column_count,
                osb.approx_rows,
                osb.incident_score,
                osb.note_score,
                osb.responder_score,
                osb.personnel_score,
                osb.lookup_score,
                CASE
                    WHEN osb.note_score >= osb.incident_score AND osb.note_score >= osb.responder_score AND osb.note_score >= osb.personnel_score AND osb.note_score >= osb.lookup_score AND osb.note_score > 0 THEN 'notes_or_narratives'
                    WHEN osb.responder_score >= osb.incident_score AND osb.responder_score >= osb.note_score AND osb.responder_score >= osb.personnel_score AND osb.responder_score >= osb.lookup_score AND osb.responder_score > 0 THEN 'units_or_responders'
                    WHEN osb.personnel_score >= osb.incident_score AND osb.personnel_score >= osb.note_score AND osb.personnel_score >= osb.responder_score AND osb.personnel_score >= osb.lookup_score AND osb.personnel_score > 0 THEN 'personnel_or_users'
                    WHEN osb.lookup_score >= osb.incident_score AND osb.lookup_score >= osb.note_score AND osb.lookup_score >= osb.responder_score AND osb.lookup_score >= osb.personnel_score AND osb.lookup_score > 0 THEN 'lookup_or_codes'
                    WHEN osb.incident_score > 0 THEN 'incidents_or_calls'
                    ELSE 'unknown'
                END AS role_guess,
                (
                    SELECT RTRIM(
                               DBMS_LOB.SUBSTR(
                                   XMLCAST(XMLAGG(XMLELEMENT(e, d.sollevia_field_hints || ', ') ORDER BY d.sollevia_field_hints) AS CLOB),
                                   4000,
                                   1
                               ),
                               ', '
                           )
                    FROM (
                        SELECT DISTINCT c2.sollevia_field_hints
                        FROM column_hints c2
                        WHERE c2.object_id = osb.object_id
                          AND c2.sollevia_field_hints IS NOT NULL
                    ) d
                ) AS matching_sollevia_fields,
                (
                    SELECT RTRIM(
                               DBMS_LOB.SUBSTR(
                                   XMLCAST(XMLAGG(XMLELEMENT(e, d.column_name || ', ') ORDER BY d.column_id) AS CLOB),
                                   4000,
                                   1
                               ),
                               ', '
                           )
                    FROM (
                        SELECT c2.column_name, c2.column_id
                        FROM column_hints c2
                        WHERE c2.object_id = osb.object_id
                          AND (c2.sollevia_field_hints IS NOT NULL OR c2.column_role_hints IS NOT NULL)
                    ) d
                ) AS interesting_columns
            FROM object_scores_base osb
        )
        SELECT
            'scored_object_summary' AS ResultSet,
            role_guess AS RoleGuess,
            object_type AS ObjectType,
            schema_name AS SchemaName,
            object_name AS ObjectName,
            full_name AS FullName,
            approx_rows AS ApproxRows,
            column_count AS ColumnCount,
            incident_score AS IncidentScore,
            note_score AS NoteScore,
            responder_score AS ResponderScore,
            personnel_score AS PersonnelScore,
            lookup_score AS LookupScore,
            matching_sollevia_fields AS MatchingSolleViaFields,
            interesting_columns AS InterestingColumns
        FROM object_scores
        ORDER BY
            CASE role_guess
                WHEN 'incidents_or_calls' THEN 1
                WHEN 'notes_or_narratives' THEN 2
                WHEN 'units_or_responders' THEN 3
                WHEN 'personnel_or_users' THEN 4
                WHEN 'lookup_or_codes' THEN 5
                ELSE 6
            END,
            incident_score + note_score + responder_score + personnel_score + lookup_score DESC,
            full_name
        """,

        """
        WITH objects AS (
            SELECT
                ao.object_id,
                ao.owner AS schema_name,
                ao.object_name,
                'TABLE' AS object_type,
                at.num_rows AS approx_rows
            FROM all_objects ao
            INNER JOIN all_tables at
                ON at.owner = ao.owner
               AND at.table_name = ao.object_name
            WHERE ao.object_type = 'TABLE'
              AND ao.generated = 'N'
              AND ao.owner NOT LIKE 'APEX\_%' ESCAPE '\'
              AND ao.owner NOT IN (
                  'ANONYMOUS', 'APPQOSSYS', 'AUDSYS', 'CTXSYS', 'DBSNMP', 'DVF', 'DVSYS',
                  'FLOWS_FILES', 'GGSYS', 'GSMADMIN_INTERNAL', 'GSMCATUSER', 'GSMUSER',
                  'LBACSYS', 'MDSYS', 'OJVMSYS', 'OLAPSYS', 'ORACLE_OCM', 'ORDDATA',
                  'ORDSYS', 'OUTLN', 'PUBLIC', 'REMOTE_SCHEDULER_AGENT', 'SYS',
                  'SYSBACKUP', 'SYSDG', 'SYSKM', 'SYSTEM', 'WMSYS', 'XDB'
              )
              AND ao.object_name NOT LIKE 'BIN$%'
              AND NVL(at.nested, 'NO') = 'NO'
              AND NVL(at.secondary, 'N') = 'N'
            UNION ALL
            SELECT
                ao.object_id,
                ao.owner AS schema_name,
                ao.object_name,
                'VIEW' AS object_type,
                CAST(NULL AS NUMBER) AS approx_rows
            FROM all_objects ao
            INNER JOIN all_views av
                ON av.owner = ao.owner
               AND av.view_name = ao.object_name
            WHERE ao.object_type = 'VIEW'
              AND ao.generated = 'N'
              AND ao.owner NOT LIKE 'APEX\_%' ESCAPE '\'
              AND ao.owner NOT IN (
                  'ANONYMOUS', 'APPQOSSYS', 'AUDSYS', 'CTXSYS', 'DBSNMP', 'DVF', 'DVSYS',
                  'FLOWS_FILES', 'GGSYS', 'GSMADMIN_INTERNAL', 'GSMCATUSER', 'GSMUSER',
                  'LBACSYS', 'MDSYS', 'OJVMSYS', 'OLAPSYS', 'ORACLE_OCM', 'ORDDATA',
                  'ORDSYS', 'OUTLN', 'PUBLIC', 'REMOTE_SCHEDULER_AGENT', 'SYS',
                  'SYSBACKUP', 'SYSDG', 'SYSKM', 'SYSTEM', 'WMSYS', 'XDB'
              )
              AND ao.object_name NOT LIKE 'BIN$%'
        ),
        columns_base AS (
            SELECT
                o.object_id,
                o.schema_name,
                o.object_name,
                o.schema_name || '.' || o.object_name AS full_name,
                LOWER(o.schema_name || '.' || o.object_name) AS full_name_lower,
                o.object_type,
                c.column_id,
                c.column_name,
                LOWER(c.column_name) AS column_name_lower,
                c.data_type,
                c.data_length AS max_length,
                c.data_precision AS numeric_precision,
                c.data_scale AS numeric_scale,
                CASE WHEN c.nullable = 'Y' THEN 1 ELSE 0 END AS is_nullable,
                CASE WHEN idc.column_name IS NOT NULL THEN 1 ELSE 0 END AS is_identity,
                CASE WHEN c.virtual_column = 'YES' THEN 1 ELSE 0 END AS is_computed
            FROM objects o
            INNER JOIN all_tab_cols c
                ON c.owner = o.schema_name
               AND c.table_name = o.object_name
               AND c.hidden_column = 'NO'
            LEFT JOIN all_tab_identity_cols idc
                ON idc.owner = c.owner
               AND idc.table_name = c.table_name
               AND idc.column_name = c.column_name
        ),
        column_hints_raw AS (
            SELECT
                cb.*,
                CASE WHEN cb.column_name_lower IN ('id', 'callid', 'incidentid', 'eventid', 'cadid', 'cfsid', 'callkey')
                       OR cb.column_name_lower LIKE '%incident%id%'
                       OR cb.column_name_lower LIKE '%event%id%'
                       OR cb.column_name_lower LIKE '%call%id%'
                       OR cb.column_name_lower LIKE '%recordserial%' THEN ', SysId/IncidentId' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%incident%num%'
                       OR cb.column_name_lower LIKE '%event%num%'
                       OR cb.column_name_lower LIKE '%call%num%'
                       OR cb.column_name_lower LIKE '%cfs%'
                       OR cb.column_name_lower LIKE '%cad%number%'
                       OR cb.column_name_lower IN ('number', 'num1') THEN ', Number' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%case%'
                       OR cb.column_name_lower LIKE '%report%'
                       OR cb.column_name_lower LIKE '%oca%' THEN ', CaseNumber' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%type%'
                       OR cb.column_name_lower LIKE '%nature%'
                       OR cb.column_name_lower LIKE '%problem%'
                       OR cb.column_name_lower LIKE '%class%'
                       OR cb.column_name_lower LIKE '%offense%' THEN ', IncidentType/AgencyType' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%initial%'
                       OR cb.column_name_lower LIKE '%original%' THEN ', InitialIncidentType/InitialLocation' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%caller%'
                       OR cb.column_name_lower LIKE '%phone%'
                       OR cb.column_name_lower LIKE '%callback%'
                       OR cb.column_name_lower LIKE '%rp%' THEN ', CallerName/CallerNumber' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%agency%'
                       OR cb.column_name_lower LIKE '%jurisdiction%'
                       OR cb.column_name_lower LIKE '%department%'
                       OR cb.column_name_lower LIKE '%ori%' THEN ', Agency/AgencyType' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%disposition%'
                       OR cb.column_name_lower LIKE '%close%code%'
                       OR cb.column_name_lower LIKE '%cancel%reason%'
                       OR cb.column_name_lower LIKE '%outcome%' THEN ', Disposition' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%address%'
                       OR cb.column_name_lower LIKE '%location%'
                       OR cb.column_name_lower LIKE '%locdesc%'
                       OR cb.column_name_lower LIKE '%fulladdr%'
                       OR cb.column_name_lower LIKE '%full_addr%' THEN ', Location/InitialLocation' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%commonplace%'
                       OR cb.column_name_lower LIKE '%place%'
                       OR cb.column_name_lower LIKE '%premise%'
                       OR cb.column_name_lower LIKE '%landmark%'
                       OR cb.column_name_lower LIKE '%facility%'
                       OR cb.column_name_lower LIKE '%businessname%'
                       OR cb.column_name_lower LIKE '%locationname%' THEN ', LocationName' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%streetnum%'
                       OR cb.column_name_lower LIKE '%streetno%'
                       OR cb.column_name_lower LIKE '%housenum%'
                       OR cb.column_name_lower LIKE '%house%num%'
                       OR cb.column_name_lower LIKE '%addrnum%'
                       OR cb.column_name_lower LIKE '%addressnum%' THEN ', StreetNumber' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%streetname%'
                       OR cb.column_name_lower LIKE '%roadname%'
                       OR cb.column_name_lower LIKE '%addrstreet%'
                       OR cb.column_name_lower LIKE '%addressstreet%'
                       OR (cb.column_name_lower LIKE '%street%' AND cb.column_name_lower NOT LIKE '%streetnum%' AND cb.column_name_lower NOT LIKE '%streetno%' AND cb.column_name_lower NOT LIKE '%crossstreet%')
                       OR cb.column_name_lower LIKE '%road%'
                       OR cb.column_name_lower LIKE '%highway%' THEN ', StreetName' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%apartment%'
                       OR cb.column_name_lower LIKE '%apt%'
                       OR cb.column_name_lower LIKE '%suite%'
                       OR cb.column_name_lower LIKE '%unit%'
                       OR cb.column_name_lower LIKE '%room%'
                       OR cb.column_name_lower LIKE '%subaddr%' THEN ', Apartment' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%building%'
                       OR cb.column_name_lower LIKE '%bldg%'
                       OR cb.column_name_lower LIKE '%tower%' THEN ', Building' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%floor%'
                       OR cb.column_name_lower LIKE '%level%'
                       OR cb.column_name_lower LIKE '%story%' THEN ', Floor' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%city%'
                       OR cb.column_name_lower LIKE '%town%' THEN ', City' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%municip%'
                       OR cb.column_name_lower LIKE '%township%'
                       OR cb.column_name_lower LIKE '%borough%'
                       OR cb.column_name_lower LIKE '%boro%'
                       OR cb.column_name_lower LIKE '%jurisdiction%' THEN ', Municipality' ELSE '' END ||
                CASE WHEN cb.column_name_lower = 'state'
                       OR cb.column_name_lower LIKE '%province%'
                       OR cb.column_name_lower LIKE '%statecode%' THEN ', State' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%zip%'
                       OR cb.column_name_lower LIKE '%postal%' THEN ', Zip' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%subdivision%'
                       OR cb.column_name_lower LIKE '%neighborhood%'
                       OR cb.column_name_lower LIKE '%neighbourhood%'
                       OR cb.column_name_lower LIKE '%development%' THEN ', Subdivision' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%crossstreet1%'
                       OR cb.column_name_lower LIKE '%cross_street_1%'
                       OR cb.column_name_lower LIKE '%xstreet1%'
                       OR cb.column_name_lower LIKE '%intersect1%'
                       OR cb.column_name_lower LIKE '%fromstreet%' THEN ', CrossStreet1' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%crossstreet2%'
                       OR cb.column_name_lower LIKE '%cross_street_2%'
                       OR cb.column_name_lower LIKE '%xstreet2%'
                       OR cb.column_name_lower LIKE '%intersect2%'
                       OR cb.column_name_lower LIKE '%tostreet%' THEN ', CrossStreet2' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%mappage%'
                       OR cb.column_name_lower LIKE '%map_page%'
                       OR cb.column_name_lower LIKE '%mapgrid%'
                       OR cb.column_name_lower LIKE '%map_grid%'
                       OR cb.column_name_lower LIKE '%atlas%'
                       OR cb.column_name_lower LIKE '%grid%' THEN ', MapPage' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%county%' THEN ', County' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%predir%'
                       OR cb.column_name_lower LIKE '%pre_dir%'
                       OR cb.column_name_lower LIKE '%postdir%'
                       OR cb.column_name_lower LIKE '%post_dir%'
                       OR cb.column_name_lower LIKE '%directional%'
                       OR cb.column_name_lower LIKE '%quadrant%'
                       OR cb.column_name_lower LIKE '%compass%'
                       OR cb.column_name_lower LIKE '%fromto%'
                       OR cb.column_name_lower LIKE '%intersectdir%' THEN ', AdditionalIncidentFields (directional/location component)' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%lat%' THEN ', Latitude' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%lon%'
                       OR cb.column_name_lower LIKE '%lng%' THEN ', Longitude' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%priority%'
                       OR cb.column_name_lower LIKE '%grade%' THEN ', Priority' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%position%'
                       OR cb.column_name_lower LIKE '%workstation%'
                       OR cb.column_name_lower LIKE '%terminal%'
                       OR cb.column_name_lower LIKE '%desk%' THEN ', CallPosition' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%taker%'
                       OR cb.column_name_lower LIKE '%operator%'
                       OR cb.column_name_lower LIKE '%entereduser%'
                       OR cb.column_name_lower LIKE '%entered_by%'
                       OR cb.column_name_lower LIKE '%createdby%' THEN ', CallTakerId/CallTakerName/NoteBy' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%source%'
                       OR cb.column_name_lower LIKE '%origin%' THEN ', CallSource' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%received%'
                       OR cb.column_name_lower LIKE '%recv%'
                       OR cb.column_name_lower LIKE '%created%'
                       OR cb.column_name_lower LIKE '%create%'
                       OR cb.column_name_lower LIKE '%opened%'
                       OR cb.column_name_lower LIKE '%entered%' THEN ', IncidentDate/CallReceivedTime/NoteAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%pickup%'
                       OR cb.column_name_lower LIKE '%answer%' THEN ', CallPickupTime' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%hangup%'
                       OR cb.column_name_lower LIKE '%disconnect%' THEN ', CallHangupTime' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%closed%'
                       OR cb.column_name_lower LIKE '%cleared%'
                       OR cb.column_name_lower LIKE '%complete%'
                       OR cb.column_name_lower LIKE '%finished%' THEN ', ClosedAt/ClearedAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%queue%'
                       OR cb.column_name_lower LIKE '%pending%' THEN ', DispatchQueueAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%beat%'
                       OR cb.column_name_lower LIKE '%district%'
                       OR cb.column_name_lower LIKE '%zone%'
                       OR cb.column_name_lower LIKE '%sector%'
                       OR cb.column_name_lower LIKE '%area%' THEN ', ResponseArea' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%radio%'
                       OR cb.column_name_lower LIKE '%channel%'
                       OR cb.column_name_lower LIKE '%talkgroup%' THEN ', RadioChannel' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%parent%'
                       OR cb.column_name_lower LIKE '%child%'
                       OR cb.column_name_lower LIKE '%related%'
                       OR cb.column_name_lower LIKE '%linked%'
                       OR cb.column_name_lower LIKE '%master%' THEN ', RelatedSysId/RelatedIncidentType' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%narrative%'
                       OR cb.column_name_lower LIKE '%note%'
                       OR cb.column_name_lower LIKE '%comment%'
                       OR cb.column_name_lower LIKE '%remark%'
                       OR cb.column_name_lower LIKE '%description%' THEN ', Note/AdditionalContext' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%unit%' THEN ', UnitName' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%personnel%'
                       OR cb.column_name_lower LIKE '%employee%'
                       OR cb.column_name_lower LIKE '%badge%'
                       OR cb.column_name_lower LIKE '%officer%'
                       OR cb.column_name_lower LIKE '%responder%' THEN ', PersonnelId' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%dispatch%' THEN ', DispatchedBy/DispatchedAt/DispatchQueueAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%enroute%'
                       OR cb.column_name_lower LIKE '%en_route%' THEN ', EnrouteAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%arriv%' THEN ', ArrivedAt' ELSE '' END AS sollevia_field_hints_raw,
                CASE WHEN cb.column_name_lower LIKE '%incident%'
                       OR cb.column_name_lower LIKE '%call%'
                       OR cb.column_name_lower LIKE '%event%'
                       OR cb.column_name_lower LIKE '%cfs%'
                       OR cb.column_name_lower LIKE '%cad%'
                       OR cb.column_name_lower LIKE '%address%'
                       OR cb.column_name_lower LIKE '%location%'
                       OR cb.column_name_lower LIKE '%street%'
                       OR cb.column_name_lower LIKE '%city%'
                       OR cb.column_name_lower LIKE '%county%'
                       OR cb.column_name_lower LIKE '%zip%'
                       OR cb.column_name_lower LIKE '%cross%'
                       OR cb.column_name_lower LIKE '%intersect%' THEN ', Incident' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%narrative%'
                       OR cb.column_name_lower LIKE '%note%'
                       OR cb.column_name_lower LIKE '%comment%'
                       OR cb.column_name_lower LIKE '%remark%' THEN ', Notes' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%unit%'
                       OR cb.column_name_lower LIKE '%dispatch%'
                       OR cb.column_name_lower LIKE '%enroute%'
                       OR cb.column_name_lower LIKE '%arriv%'
                       OR cb.column_name_lower LIKE '%clear%' THEN ', Responders' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%user%'
                       OR cb.column_name_lower LIKE '%personnel%'
                       OR cb.column_name_lower LIKE '%employee%'
                       OR cb.column_name_lower LIKE '%badge%'
                       OR cb.column_name_lower LIKE '%officer%' THEN ', Personnel/User' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%code%'
                       OR cb.column_name_lower LIKE '%lookup%'
                       OR cb.column_name_lower LIKE '%description%'
                       OR cb.column_name_lower LIKE '%name%' THEN ', Lookup' ELSE '' END AS column_role_hints_raw
            FROM columns_base cb
        ),
        column_hints AS (
            SELECT
                chr.object_id,
                chr.schema_name,
                chr.object_name,
                chr.full_name,
                chr.full_name_lower,
                chr.object_type,
                chr.column_id,
                chr.column_name,
                chr.column_name_lower,
                chr.data_type,
                chr.max_length,
                chr.numeric_precision,
                chr.numeric_scale,
                chr.is_nullable,
                chr.is_identity,
                chr.is_computed,
                LTRIM(chr.sollevia_field_hints_raw, ', ') AS sollevia_field_hints,
                LTRIM(chr.column_role_hints_raw, ', ') AS column_role_hints
            FROM column_hints_raw chr
        ),
        object_scores_base AS (
            SELECT
                c.object_id,
                c.schema_name,
                c.object_name,
                c.full_name,
                c.full_name_lower,
                c.object_type,
                COUNT(*) AS column_count,
                MAX(o.approx_rows) AS approx_rows,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%incident%' OR c.full_name_lower LIKE '%call%' OR c.full_name_lower LIKE '%event%' OR c.full_name_lower LIKE '%cfs%' THEN 8 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%incident%' OR c.column_name_lower LIKE '%call%' OR c.column_name_lower LIKE '%event%' OR c.column_name_lower LIKE '%cfs%' THEN 3 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%SysId%' OR c.sollevia_field_hints LIKE '%Number%' OR c.sollevia_field_hints LIKE '%IncidentDate%' OR c.sollevia_field_hints LIKE '%ClosedAt%' THEN 5 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%Location%' OR c.sollevia_field_hints LIKE '%Disposition%' OR c.sollevia_field_hints LIKE '%Agency%' OR c.sollevia_field_hints LIKE '%Caller%' THEN 4 ELSE 0 END) AS incident_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%narrative%' OR c.full_name_lower LIKE '%note%' OR c.full_name_lower LIKE '%comment%' OR c.full_name_lower LIKE '%remark%' THEN 10 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%narrative%' OR c.column_name_lower LIKE '%note%' OR c.column_name_lower LIKE '%comment%' OR c.column_name_lower LIKE '%remark%' THEN 6 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%Note%' THEN 5 ELSE 0 END) AS note_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%unit%' OR c.full_name_lower LIKE '%dispatch%' OR c.full_name_lower LIKE '%responder%' THEN 10 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%unit%' OR c.column_name_lower LIKE '%dispatch%' OR c.column_name_lower LIKE '%enroute%' OR c.column_name_lower LIKE '%arriv%' OR c.column_name_lower LIKE '%clear%' THEN 5 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%UnitName%' OR c.sollevia_field_hints LIKE '%DispatchedAt%' OR c.sollevia_field_hints LIKE '%EnrouteAt%' OR c.sollevia_field_hints LIKE '%ArrivedAt%' OR c.sollevia_field_hints LIKE '%ClearedAt%' THEN 5 ELSE 0 END) AS responder_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%user%' OR c.full_name_lower LIKE '%personnel%' OR c.full_name_lower LIKE '%employee%' OR c.full_name_lower LIKE '%officer%' THEN 10 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%user%' OR c.column_name_lower LIKE '%personnel%' OR c.column_name_lower LIKE '%employee%' OR c.column_name_lower LIKE '%badge%' OR c.column_name_lower LIKE '%officer%' OR c.column_name_lower LIKE '%login%' THEN 5 ELSE 0 END) AS personnel_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%code%' OR c.full_name_lower LIKE '%lookup%' OR c.full_name_lower LIKE '%type%' OR c.full_name_lower LIKE '%disposition%' THEN 8 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower IN ('code', 'description', 'name', 'type')
                          OR c.column_name_lower LIKE '%code%'
                          OR c.column_name_lower LIKE '%description%'
                          OR c.column_name_lower LIKE '%lookup%'
                          OR c.column_name_lower LIKE '%name%' THEN 4 ELSE 0 END) AS lookup_score
            FROM column_hints c
            INNER JOIN objects o
                ON o.object_id = c.object_id
            GROUP BY
                c.object_id,
                c.schema_name,
                c.object_name,
                c.full_name,
                c.full_name_lower,
                c.object_type
        ),
        object_scores AS (
            SELECT
                osb.object_id,
                osb.schema_name,
                osb.object_name,
                osb.full_name,
                osb.full_name_lower,
                osb.object_type,
                osb.column_count,
                osb.approx_rows,
                osb.incident_score,
                osb.note_score,
                osb.responder_score,
                osb.personnel_score,
                osb.lookup_score,
                CASE
                    WHEN osb.note_score >= osb.incident_score AND osb.note_score >= osb.responder_score AND osb.note_score >= osb.personnel_score AND osb.note_score >= osb.lookup_score AND osb.note_score > 0 THEN 'notes_or_narratives'
                    WHEN osb.responder_score >= osb.incident_score AND osb.responder_score >= osb.note_score AND osb.responder_score >= osb.personnel_score AND osb.responder_score >= osb.lookup_score AND osb.responder_score > 0 THEN 'units_or_responders'
                    WHEN osb.personnel_score >= osb.incident_score AND osb.personnel_score >= osb.note_score AND osb.personnel_score >= osb.responder_score AND osb.personnel_score >= osb.lookup_score AND osb.personnel_score > 0 THEN 'personnel_or_users'
                    WHEN osb.lookup_score >= osb.incident_score AND osb.lookup_score >= osb.note_score AND osb.lookup_score >= osb.responder_score AND osb.lookup_score >= osb.personnel_score AND osb.lookup_score > 0 THEN 'lookup_or_codes'
                    WHEN osb.incident_score > 0 THEN 'incidents_or_calls'
                    ELSE 'unknown'
                END AS role_guess
            FROM object_scores_base osb
        )
        SELECT
            'column_inventory_with_hints' AS ResultSet,
            os.role_guess AS RoleGuess,
            c.object_type AS ObjectType,
            c.schema_name AS SchemaName,
            c.object_name AS ObjectName,
            c.full_name AS FullName,
            c.column_id AS ColumnId,
            c.column_name AS ColumnName,
            c.data_type AS DataType,
            c.max_length AS MaxLength,
            c.numeric_precision AS NumericPrecision,
            c.numeric_scale AS NumericScale,
            c.is_nullable AS IsNullable,
            c.is_identity AS IsIdentity,
            c.is_computed AS IsComputed,
            c.sollevia_field_hints AS SolleViaFieldHints,
            c.column_role_hints AS ColumnRoleHints
        FROM column_hints c
        INNER JOIN object_scores os
            ON os.object_id = c.object_id
        ORDER BY
            CASE WHEN c.sollevia_field_hints IS NOT NULL THEN 0 ELSE 1 END,
            os.incident_score + os.note_score + os.responder_score + os.personnel_score + os.lookup_score DESC,
            c.schema_name,
            c.object_name,
            c.column_id
        """,

        """
        WITH objects AS (
            SELECT ao.owner AS schema_name, ao.object_name
            FROM all_objects ao
            WHERE ao.object_type IN ('TABLE', 'VIEW')
              AND ao.generated = 'N'
              AND ao.owner NOT LIKE 'APEX\_%' ESCAPE '\'
              AND ao.owner NOT IN (
                  'ANONYMOUS', 'APPQOSSYS', 'AUDSYS', 'CTXSYS', 'DBSNMP', 'DVF', 'DVSYS',
                  'FLOWS_FILES', 'GGSYS', 'GSMADMIN_INTERNAL', 'GSMCATUSER', 'GSMUSER',
                  'LBACSYS', 'MDSYS', 'OJVMSYS', 'OLAPSYS', 'ORACLE_OCM', 'ORDDATA',
                  'ORDSYS', 'OUTLN', 'PUBLIC', 'REMOTE_SCHEDULER_AGENT', 'SYS',
                  'SYSBACKUP', 'SYSDG', 'SYSKM', 'SYSTEM', 'WMSYS', 'XDB'
              )
              AND ao.object_name NOT LIKE 'BIN$%'
        )
        SELECT
            'foreign_keys' AS ResultSet,
            fk.constraint_name AS ForeignKeyName,
            parent_cols.owner AS ParentSchema,
            parent_cols.table_name AS ParentObject,
            parent_cols.column_name AS ParentColumn,
            ref_cols.owner AS ReferencedSchema,
            ref_cols.table_name AS ReferencedObject,
            ref_cols.column_name AS ReferencedColumn
        FROM all_constraints fk
        INNER JOIN all_cons_columns parent_cols
            ON parent_cols.owner = fk.owner
           AND parent_cols.constraint_name = fk.constraint_name
        INNER JOIN all_constraints pk
            ON pk.owner = fk.r_owner
           AND pk.constraint_name = fk.r_constraint_name
        INNER JOIN all_cons_columns ref_cols
            ON ref_cols.owner = pk.owner
           AND ref_cols.constraint_name = pk.constraint_name
           AND ref_cols.position = parent_cols.position
        WHERE fk.constraint_type = 'R'
          AND EXISTS (
              SELECT 1
              FROM objects o
              WHERE o.schema_name = parent_cols.owner
                AND o.object_name = parent_cols.table_name
          )
          AND EXISTS (
              SELECT 1
              FROM objects o
              WHERE o.schema_name = ref_cols.owner
                AND o.object_name = ref_cols.table_name
          )
        ORDER BY
            ParentSchema,
            ParentObject,
            ForeignKeyName,
            ParentColumn
        """,

        """
        WITH objects AS (
            SELECT
                ao.object_id,
                ao.owner AS schema_name,
                ao.object_name,
                'TABLE' AS object_type,
                at.num_rows AS approx_rows
            FROM all_objects ao
            INNER JOIN all_tables at
                ON at.owner = ao.owner
               AND at.table_name = ao.object_name
            WHERE ao.object_type = 'TABLE'
              AND ao.generated = 'N'
              AND ao.owner NOT LIKE 'APEX\_%' ESCAPE '\'
              AND ao.owner NOT IN (
                  'ANONYMOUS', 'APPQOSSYS', 'AUDSYS', 'CTXSYS', 'DBSNMP', 'DVF', 'DVSYS',
                  'FLOWS_FILES', 'GGSYS', 'GSMADMIN_INTERNAL', 'GSMCATUSER', 'GSMUSER',
                  'LBACSYS', 'MDSYS', 'OJVMSYS', 'OLAPSYS', 'ORACLE_OCM', 'ORDDATA',
                  'ORDSYS', 'OUTLN', 'PUBLIC', 'REMOTE_SCHEDULER_AGENT', 'SYS',
                  'SYSBACKUP', 'SYSDG', 'SYSKM', 'SYSTEM', 'WMSYS', 'XDB'
              )
              AND ao.object_name NOT LIKE 'BIN$%'
              AND NVL(at.nested, 'NO') = 'NO'
              AND NVL(at.secondary, 'N') = 'N'
            UNION ALL
            SELECT
                ao.object_id,
                ao.owner AS schema_name,
                ao.object_name,
                'VIEW' AS object_type,
                CAST(NULL AS NUMBER) AS approx_rows
            FROM all_objects ao
            INNER JOIN all_views av
                ON av.owner = ao.owner
               AND av.view_name = ao.object_name
            WHERE ao.object_type = 'VIEW'
              AND ao.generated = 'N'
              AND ao.owner NOT LIKE 'APEX\_%' ESCAPE '\'
              AND ao.owner NOT IN (
                  'ANONYMOUS', 'APPQOSSYS', 'AUDSYS', 'CTXSYS', 'DBSNMP', 'DVF', 'DVSYS',
                  'FLOWS_FILES', 'GGSYS', 'GSMADMIN_INTERNAL', 'GSMCATUSER', 'GSMUSER',
                  'LBACSYS', 'MDSYS', 'OJVMSYS', 'OLAPSYS', 'ORACLE_OCM', 'ORDDATA',
                  'ORDSYS', 'OUTLN', 'PUBLIC', 'REMOTE_SCHEDULER_AGENT', 'SYS',
                  'SYSBACKUP', 'SYSDG', 'SYSKM', 'SYSTEM', 'WMSYS', 'XDB'
              )
              AND ao.object_name NOT LIKE 'BIN$%'
        ),
        columns_base AS (
            SELECT
                o.object_id,
                o.schema_name,
                o.object_name,
                o.schema_name || '.' || o.object_name AS full_name,
                LOWER(o.schema_name || '.' || o.object_name) AS full_name_lower,
                o.object_type,
                c.column_id,
                c.column_name,
                LOWER(c.column_name) AS column_name_lower,
                c.data_type,
                c.data_length AS max_length,
                c.data_precision AS numeric_precision,
                c.data_scale AS numeric_scale,
                CASE WHEN c.nullable = 'Y' THEN 1 ELSE 0 END AS is_nullable,
                CASE WHEN idc.column_name IS NOT NULL THEN 1 ELSE 0 END AS is_identity,
                CASE WHEN c.virtual_column = 'YES' THEN 1 ELSE 0 END AS is_computed
            FROM objects o
            INNER JOIN all_tab_cols c
                ON c.owner = o.schema_name
               AND c.table_name = o.object_name
               AND c.hidden_column = 'NO'
            LEFT JOIN all_tab_identity_cols idc
                ON idc.owner = c.owner
               AND idc.table_name = c.table_name
               AND idc.column_name = c.column_name
        ),
        column_hints_raw AS (
            SELECT
                cb.*,
                CASE WHEN cb.column_name_lower IN ('id', 'callid', 'incidentid', 'eventid', 'cadid', 'cfsid', 'callkey')
                       OR cb.column_name_lower LIKE '%incident%id%'
                       OR cb.column_name_lower LIKE '%event%id%'
                       OR cb.column_name_lower LIKE '%call%id%'
                       OR cb.column_name_lower LIKE '%recordserial%' THEN ', SysId/IncidentId' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%incident%num%'
                       OR cb.column_name_lower LIKE '%event%num%'
                       OR cb.column_name_lower LIKE '%call%num%'
                       OR cb.column_name_lower LIKE '%cfs%'
                       OR cb.column_name_lower LIKE '%cad%number%'
                       OR cb.column_name_lower IN ('number', 'num1') THEN ', Number' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%case%'
                       OR cb.column_name_lower LIKE '%report%'
                       OR cb.column_name_lower LIKE '%oca%' THEN ', CaseNumber' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%type%'
                       OR cb.column_name_lower LIKE '%nature%'
                       OR cb.column_name_lower LIKE '%problem%'
                       OR cb.column_name_lower LIKE '%class%'
                       OR cb.column_name_lower LIKE '%offense%' THEN ', IncidentType/AgencyType' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%initial%'
                       OR cb.column_name_lower LIKE '%original%' THEN ', InitialIncidentType/InitialLocation' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%caller%'
                       OR cb.column_name_lower LIKE '%phone%'
                       OR cb.column_name_lower LIKE '%callback%'
                       OR cb.column_name_lower LIKE '%rp%' THEN ', CallerName/CallerNumber' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%agency%'
                       OR cb.column_name_lower LIKE '%jurisdiction%'
                       OR cb.column_name_lower LIKE '%department%'
                       OR cb.column_name_lower LIKE '%ori%' THEN ', Agency/AgencyType' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%disposition%'
                       OR cb.column_name_lower LIKE '%close%code%'
                       OR cb.column_name_lower LIKE '%cancel%reason%'
                       OR cb.column_name_lower LIKE '%outcome%' THEN ', Disposition' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%address%'
                       OR cb.column_name_lower LIKE '%location%'
                       OR cb.column_name_lower LIKE '%locdesc%'
                       OR cb.column_name_lower LIKE '%fulladdr%'
                       OR cb.column_name_lower LIKE '%full_addr%' THEN ', Location/InitialLocation' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%commonplace%'
                       OR cb.column_name_lower LIKE '%place%'
                       OR cb.column_name_lower LIKE '%premise%'
                       OR cb.column_name_lower LIKE '%landmark%'
                       OR cb.column_name_lower LIKE '%facility%'
                       OR cb.column_name_lower LIKE '%businessname%'
                       OR cb.column_name_lower LIKE '%locationname%' THEN ', LocationName' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%streetnum%'
                       OR cb.column_name_lower LIKE '%streetno%'
                       OR cb.column_name_lower LIKE '%housenum%'
                       OR cb.column_name_lower LIKE '%house%num%'
                       OR cb.column_name_lower LIKE '%addrnum%'
                       OR cb.column_name_lower LIKE '%addressnum%' THEN ', StreetNumber' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%streetname%'
                       OR cb.column_name_lower LIKE '%roadname%'
                       OR cb.column_name_lower LIKE '%addrstreet%'
                       OR cb.column_name_lower LIKE '%addressstreet%'
                       OR (cb.column_name_lower LIKE '%street%' AND cb.column_name_lower NOT LIKE '%streetnum%' AND cb.column_name_lower NOT LIKE '%streetno%' AND cb.column_name_lower NOT LIKE '%crossstreet%')
                       OR cb.column_name_lower LIKE '%road%'
                       OR cb.column_name_lower LIKE '%highway%' THEN ', StreetName' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%apartment%'
                       OR cb.column_name_lower LIKE '%apt%'
                       OR cb.column_name_lower LIKE '%suite%'
                       OR cb.column_name_lower LIKE '%unit%'
                       OR cb.column_name_lower LIKE '%room%'
                       OR cb.column_name_lower LIKE '%subaddr%' THEN ', Apartment' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%building%'
                       OR cb.column_name_lower LIKE '%bldg%'
                       OR cb.column_name_lower LIKE '%tower%' THEN ', Building' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%floor%'
                       OR cb.column_name_lower LIKE '%level%'
                       OR cb.column_name_lower LIKE '%story%' THEN ', Floor' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%city%'
                       OR cb.column_name_lower LIKE '%town%' THEN ', City' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%municip%'
                       OR cb.column_name_lower LIKE '%township%'
                       OR cb.column_name_lower LIKE '%borough%'
                       OR cb.column_name_lower LIKE '%boro%'
                       OR cb.column_name_lower LIKE '%jurisdiction%' THEN ', Municipality' ELSE '' END ||
                CASE WHEN cb.column_name_lower = 'state'
                       OR cb.column_name_lower LIKE '%province%'
                       OR cb.column_name_lower LIKE '%statecode%' THEN ', State' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%zip%'
                       OR cb.column_name_lower LIKE '%postal%' THEN ', Zip' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%subdivision%'
                       OR cb.column_name_lower LIKE '%neighborhood%'
                       OR cb.column_name_lower LIKE '%neighbourhood%'
                       OR cb.column_name_lower LIKE '%development%' THEN ', Subdivision' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%crossstreet1%'
                       OR cb.column_name_lower LIKE '%cross_street_1%'
                       OR cb.column_name_lower LIKE '%xstreet1%'
                       OR cb.column_name_lower LIKE '%intersect1%'
                       OR cb.column_name_lower LIKE '%fromstreet%' THEN ', CrossStreet1' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%crossstreet2%'
                       OR cb.column_name_lower LIKE '%cross_street_2%'
                       OR cb.column_name_lower LIKE '%xstreet2%'
                       OR cb.column_name_lower LIKE '%intersect2%'
                       OR cb.column_name_lower LIKE '%tostreet%' THEN ', CrossStreet2' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%mappage%'
                       OR cb.column_name_lower LIKE '%map_page%'
                       OR cb.column_name_lower LIKE '%mapgrid%'
                       OR cb.column_name_lower LIKE '%map_grid%'
                       OR cb.column_name_lower LIKE '%atlas%'
                       OR cb.column_name_lower LIKE '%grid%' THEN ', MapPage' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%county%' THEN ', County' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%predir%'
                       OR cb.column_name_lower LIKE '%pre_dir%'
                       OR cb.column_name_lower LIKE '%postdir%'
                       OR cb.column_name_lower LIKE '%post_dir%'
                       OR cb.column_name_lower LIKE '%directional%'
                       OR cb.column_name_lower LIKE '%quadrant%'
                       OR cb.column_name_lower LIKE '%compass%'
                       OR cb.column_name_lower LIKE '%fromto%'
                       OR cb.column_name_lower LIKE '%intersectdir%' THEN ', AdditionalIncidentFields (directional/location component)' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%lat%' THEN ', Latitude' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%lon%'
                       OR cb.column_name_lower LIKE '%lng%' THEN ', Longitude' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%priority%'
                       OR cb.column_name_lower LIKE '%grade%' THEN ', Priority' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%position%'
                       OR cb.column_name_lower LIKE '%workstation%'
                       OR cb.column_name_lower LIKE '%terminal%'
                       OR cb.column_name_lower LIKE '%desk%' THEN ', CallPosition' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%taker%'
                       OR cb.column_name_lower LIKE '%operator%'
                       OR cb.column_name_lower LIKE '%entereduser%'
                       OR cb.column_name_lower LIKE '%entered_by%'
                       OR cb.column_name_lower LIKE '%createdby%' THEN ', CallTakerId/CallTakerName/NoteBy' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%source%'
                       OR cb.column_name_lower LIKE '%origin%' THEN ', CallSource' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%received%'
                       OR cb.column_name_lower LIKE '%recv%'
                       OR cb.column_name_lower LIKE '%created%'
                       OR cb.column_name_lower LIKE '%create%'
                       OR cb.column_name_lower LIKE '%opened%'
                       OR cb.column_name_lower LIKE '%entered%' THEN ', IncidentDate/CallReceivedTime/NoteAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%pickup%'
                       OR cb.column_name_lower LIKE '%answer%' THEN ', CallPickupTime' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%hangup%'
                       OR cb.column_name_lower LIKE '%disconnect%' THEN ', CallHangupTime' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%closed%'
                       OR cb.column_name_lower LIKE '%cleared%'
                       OR cb.column_name_lower LIKE '%complete%'
                       OR cb.column_name_lower LIKE '%finished%' THEN ', ClosedAt/ClearedAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%queue%'
                       OR cb.column_name_lower LIKE '%pending%' THEN ', DispatchQueueAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%beat%'
                       OR cb.column_name_lower LIKE '%district%'
                       OR cb.column_name_lower LIKE '%zone%'
                       OR cb.column_name_lower LIKE '%sector%'
                       OR cb.column_name_lower LIKE '%area%' THEN ', ResponseArea' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%radio%'
                       OR cb.column_name_lower LIKE '%channel%'
                       OR cb.column_name_lower LIKE '%talkgroup%' THEN ', RadioChannel' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%parent%'
                       OR cb.column_name_lower LIKE '%child%'
                       OR cb.column_name_lower LIKE '%related%'
                       OR cb.column_name_lower LIKE '%linked%'
                       OR cb.column_name_lower LIKE '%master%' THEN ', RelatedSysId/RelatedIncidentType' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%narrative%'
                       OR cb.column_name_lower LIKE '%note%'
                       OR cb.column_name_lower LIKE '%comment%'
                       OR cb.column_name_lower LIKE '%remark%'
                       OR cb.column_name_lower LIKE '%description%' THEN ', Note/AdditionalContext' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%unit%' THEN ', UnitName' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%personnel%'
                       OR cb.column_name_lower LIKE '%employee%'
                       OR cb.column_name_lower LIKE '%badge%'
                       OR cb.column_name_lower LIKE '%officer%'
                       OR cb.column_name_lower LIKE '%responder%' THEN ', PersonnelId' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%dispatch%' THEN ', DispatchedBy/DispatchedAt/DispatchQueueAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%enroute%'
                       OR cb.column_name_lower LIKE '%en_route%' THEN ', EnrouteAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%arriv%' THEN ', ArrivedAt' ELSE '' END AS sollevia_field_hints_raw,
                CASE WHEN cb.column_name_lower LIKE '%incident%'
                       OR cb.column_name_lower LIKE '%call%'
                       OR cb.column_name_lower LIKE '%event%'
                       OR cb.column_name_lower LIKE '%cfs%'
                       OR cb.column_name_lower LIKE '%cad%'
                       OR cb.column_name_lower LIKE '%address%'
                       OR cb.column_name_lower LIKE '%location%'
                       OR cb.column_name_lower LIKE '%street%'
                       OR cb.column_name_lower LIKE '%city%'
                       OR cb.column_name_lower LIKE '%county%'
                       OR cb.column_name_lower LIKE '%zip%'
                       OR cb.column_name_lower LIKE '%cross%'
                       OR cb.column_name_lower LIKE '%intersect%' THEN ', Incident' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%narrative%'
                       OR cb.column_name_lower LIKE '%note%'
                       OR cb.column_name_lower LIKE '%comment%'
                       OR cb.column_name_lower LIKE '%remark%' THEN ', Notes' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%unit%'
                       OR cb.column_name_lower LIKE '%dispatch%'
                       OR cb.column_name_lower LIKE '%enroute%'
                       OR cb.column_name_lower LIKE '%arriv%'
                       OR cb.column_name_lower LIKE '%clear%' THEN ', Responders' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%user%'
                       OR cb.column_name_lower LIKE '%personnel%'
                       OR cb.column_name_lower LIKE '%employee%'
                       OR cb.column_name_lower LIKE '%badge%'
                       OR cb.column_name_lower LIKE '%officer%' THEN ', Personnel/User' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%code%'
                       OR cb.column_name_lower LIKE '%lookup%'
                       OR cb.column_name_lower LIKE '%description%'
                       OR cb.column_name_lower LIKE '%name%' THEN ', Lookup' ELSE '' END AS column_role_hints_raw
            FROM columns_base cb
        ),
        column_hints AS (
            SELECT
                chr.object_id,
                chr.schema_name,
                chr.object_name,
                chr.full_name,
                chr.full_name_lower,
                chr.object_type,
                chr.column_id,
                chr.column_name,
                chr.column_name_lower,
                chr.data_type,
                chr.max_length,
                chr.numeric_precision,
                chr.numeric_scale,
                chr.is_nullable,
                chr.is_identity,
                chr.is_computed,
                LTRIM(chr.sollevia_field_hints_raw, ', ') AS sollevia_field_hints,
                LTRIM(chr.column_role_hints_raw, ', ') AS column_role_hints
            FROM column_hints_raw chr
        ),
        object_scores_base AS (
            SELECT
                c.object_id,
                c.schema_name,
                c.object_name,
                c.full_name,
                c.full_name_lower,
                c.object_type,
                COUNT(*) AS column_count,
                MAX(o.approx_rows) AS approx_rows,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%incident%' OR c.full_name_lower LIKE '%call%' OR c.full_name_lower LIKE '%event%' OR c.full_name_lower LIKE '%cfs%' THEN 8 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%incident%' OR c.column_name_lower LIKE '%call%' OR c.column_name_lower LIKE '%event%' OR c.column_name_lower LIKE '%cfs%' THEN 3 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%SysId%' OR c.sollevia_field_hints LIKE '%Number%' OR c.sollevia_field_hints LIKE '%IncidentDate%' OR c.sollevia_field_hints LIKE '%ClosedAt%' THEN 5 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%Location%' OR c.sollevia_field_hints LIKE '%Disposition%' OR c.sollevia_field_hints LIKE '%Agency%' OR c.sollevia_field_hints LIKE '%Caller%' THEN 4 ELSE 0 END) AS incident_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%narrative%' OR c.full_name_lower LIKE '%note%' OR c.full_name_lower LIKE '%comment%' OR c.full_name_lower LIKE '%remark%' THEN 10 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%narrative%' OR c.column_name_lower LIKE '%note%' OR c.column_name_lower LIKE '%comment%' OR c.column_name_lower LIKE '%remark%' THEN 6 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%Note%' THEN 5 ELSE 0 END) AS note_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%unit%' OR c.full_name_lower LIKE '%dispatch%' OR c.full_name_lower LIKE '%responder%' THEN 10 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%unit%' OR c.column_name_lower LIKE '%dispatch%' OR c.column_name_lower LIKE '%enroute%' OR c.column_name_lower LIKE '%arriv%' OR c.column_name_lower LIKE '%clear%' THEN 5 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%UnitName%' OR c.sollevia_field_hints LIKE '%DispatchedAt%' OR c.sollevia_field_hints LIKE '%EnrouteAt%' OR c.sollevia_field_hints LIKE '%ArrivedAt%' OR c.sollevia_field_hints LIKE '%ClearedAt%' THEN 5 ELSE 0 END) AS responder_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%user%' OR c.full_name_lower LIKE '%personnel%' OR c.full_name_lower LIKE '%employee%' OR c.full_name_lower LIKE '%officer%' THEN 10 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%user%' OR c.column_name_lower LIKE '%personnel%' OR c.column_name_lower LIKE '%employee%' OR c.column_name_lower LIKE '%badge%' OR c.column_name_lower LIKE '%officer%' OR c.column_name_lower LIKE '%login%' THEN 5 ELSE 0 END) AS personnel_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%code%' OR c.full_name_lower LIKE '%lookup%' OR c.full_name_lower LIKE '%type%' OR c.full_name_lower LIKE '%disposition%' THEN 8 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower IN ('code', 'description', 'name', 'type')
                          OR c.column_name_lower LIKE '%code%'
                          OR c.column_name_lower LIKE '%description%'
                          OR c.column_name_lower LIKE '%lookup%'
                          OR c.column_name_lower LIKE '%name%' THEN 4 ELSE 0 END) AS lookup_score
            FROM column_hints c
            INNER JOIN objects o
                ON o.object_id = c.object_id
            GROUP BY
                c.object_id,
                c.schema_name,
                c.object_name,
                c.full_name,
                c.full_name_lower,
                c.object_type
        ),
        object_scores AS (
            SELECT
                osb.object_id,
                osb.schema_name,
                osb.object_name,
                osb.full_name,
                osb.full_name_lower,
                osb.object_type,
                osb.column_count,
                osb.approx_rows,
                osb.incident_score,
                osb.note_score,
                osb.responder_score,
                osb.personnel_score,
                osb.lookup_score,
                CASE
                    WHEN osb.note_score >= osb.incident_score AND osb.note_score >= osb.responder_score AND osb.note_score >= osb.personnel_score AND osb.note_score >= osb.lookup_score AND osb.note_score > 0 THEN 'notes_or_narratives'
                    WHEN osb.responder_score >= osb.incident_score AND osb.responder_score >= osb.note_score AND osb.responder_score >= osb.personnel_score AND osb.responder_score >= osb.lookup_score AND osb.responder_score > 0 THEN 'units_or_responders'
                    WHEN osb.personnel_score >= osb.incident_score AND osb.personnel_score >= osb.note_score AND osb.personnel_score >= osb.responder_score AND osb.personnel_score >= osb.lookup_score AND osb.personnel_score > 0 THEN 'personnel_or_users'
                    WHEN osb.lookup_score >= osb.incident_score AND osb.lookup_score >= osb.note_score AND osb.lookup_score >= osb.responder_score AND osb.lookup_score >= osb.personnel_score AND osb.lookup_score > 0 THEN 'lookup_or_codes'
                    WHEN osb.incident_score > 0 THEN 'incidents_or_calls'
                    ELSE 'unknown'
                END AS role_guess
            FROM object_scores_base osb
        )
        SELECT
            'indexes_on_candidate_objects' AS ResultSet,
            os.role_guess AS RoleGuess,
            os.full_name AS FullName,
            i.index_name AS IndexName,
            i.index_type AS IndexType,
            CASE WHEN i.uniqueness = 'UNIQUE' THEN 1 ELSE 0 END AS IsUnique,
            CASE WHEN pk.constraint_name IS NOT NULL THEN 1 ELSE 0 END AS IsPrimaryKey,
            ic.column_position AS KeyOrdinal,
            ic.column_name AS ColumnName,
            CAST(NULL AS NUMBER) AS IsIncludedColumn
        FROM object_scores os
        INNER JOIN all_indexes i
            ON i.table_owner = os.schema_name
           AND i.table_name = os.object_name
        INNER JOIN all_ind_columns ic
            ON ic.index_owner = i.owner
           AND ic.index_name = i.index_name
           AND ic.table_owner = i.table_owner
           AND ic.table_name = i.table_name
        LEFT JOIN all_constraints pk
            ON pk.owner = i.table_owner
           AND pk.table_name = i.table_name
           AND pk.index_owner = i.owner
           AND pk.index_name = i.index_name
           AND pk.constraint_type = 'P'
        WHERE os.role_guess <> 'unknown'
          AND i.index_name IS NOT NULL
        ORDER BY
            os.role_guess,
            os.full_name,
            CASE WHEN pk.constraint_name IS NOT NULL THEN 1 ELSE 0 END DESC,
            CASE WHEN i.uniqueness = 'UNIQUE' THEN 1 ELSE 0 END DESC,
            i.index_name,
            ic.column_position
        """,

        """
        WITH objects AS (
            SELECT
                ao.object_id,
                ao.owner AS schema_name,
                ao.object_name,
                'TABLE' AS object_type,
                at.num_rows AS approx_rows
            FROM all_objects ao
            INNER JOIN all_tables at
                ON at.owner = ao.owner
               AND at.table_name = ao.object_name
            WHERE ao.object_type = 'TABLE'
              AND ao.generated = 'N'
              AND ao.owner NOT LIKE 'APEX\_%' ESCAPE '\'
              AND ao.owner NOT IN (
                  'ANONYMOUS', 'APPQOSSYS', 'AUDSYS', 'CTXSYS', 'DBSNMP', 'DVF', 'DVSYS',
                  'FLOWS_FILES', 'GGSYS', 'GSMADMIN_INTERNAL', 'GSMCATUSER', 'GSMUSER',
                  'LBACSYS', 'MDSYS', 'OJVMSYS', 'OLAPSYS', 'ORACLE_OCM', 'ORDDATA',
                  'ORDSYS', 'OUTLN', 'PUBLIC', 'REMOTE_SCHEDULER_AGENT', 'SYS',
                  'SYSBACKUP', 'SYSDG', 'SYSKM', 'SYSTEM', 'WMSYS', 'XDB'
              )
              AND ao.object_name NOT LIKE 'BIN$%'
              AND NVL(at.nested, 'NO') = 'NO'
              AND NVL(at.secondary, 'N') = 'N'
            UNION ALL
            SELECT
                ao.object_id,
                ao.owner AS schema_name,
                ao.object_name,
                'VIEW' AS object_type,
                CAST(NULL AS NUMBER) AS approx_rows
            FROM all_objects ao
            INNER JOIN all_views av
                ON av.owner = ao.owner
               AND av.view_name = ao.object_name
            WHERE ao.object_type = 'VIEW'
              AND ao.generated = 'N'
              AND ao.owner NOT LIKE 'APEX\_%' ESCAPE '\'
              AND ao.owner NOT IN (
                  'ANONYMOUS', 'APPQOSSYS', 'AUDSYS', 'CTXSYS', 'DBSNMP', 'DVF', 'DVSYS',
                  'FLOWS_FILES', 'GGSYS', 'GSMADMIN_INTERNAL', 'GSMCATUSER', 'GSMUSER',
                  'LBACSYS', 'MDSYS', 'OJVMSYS', 'OLAPSYS', 'ORACLE_OCM', 'ORDDATA',
                  'ORDSYS', 'OUTLN', 'PUBLIC', 'REMOTE_SCHEDULER_AGENT', 'SYS',
                  'SYSBACKUP', 'SYSDG', 'SYSKM', 'SYSTEM', 'WMSYS', 'XDB'
              )
              AND ao.object_name NOT LIKE 'BIN$%'
        ),
        columns_base AS (
            SELECT
                o.object_id,
                o.schema_name,
                o.object_name,
                o.schema_name || '.' || o.object_name AS full_name,
                LOWER(o.schema_name || '.' || o.object_name) AS full_name_lower,
                o.object_type,
                c.column_id,
                c.column_name,
                LOWER(c.column_name) AS column_name_lower,
                c.data_type,
                c.data_length AS max_length,
                c.data_precision AS numeric_precision,
                c.data_scale AS numeric_scale,
                CASE WHEN c.nullable = 'Y' THEN 1 ELSE 0 END AS is_nullable,
                CASE WHEN idc.column_name IS NOT NULL THEN 1 ELSE 0 END AS is_identity,
                CASE WHEN c.virtual_column = 'YES' THEN 1 ELSE 0 END AS is_computed
            FROM objects o
            INNER JOIN all_tab_cols c
                ON c.owner = o.schema_name
               AND c.table_name = o.object_name
               AND c.hidden_column = 'NO'
            LEFT JOIN all_tab_identity_cols idc
                ON idc.owner = c.owner
               AND idc.table_name = c.table_name
               AND idc.column_name = c.column_name
        ),
        column_hints_raw AS (
            SELECT
                cb.*,
                CASE WHEN cb.column_name_lower IN ('id', 'callid', 'incidentid', 'eventid', 'cadid', 'cfsid', 'callkey')
                       OR cb.column_name_lower LIKE '%incident%id%'
                       OR cb.column_name_lower LIKE '%event%id%'
                       OR cb.column_name_lower LIKE '%call%id%'
                       OR cb.column_name_lower LIKE '%recordserial%' THEN ', SysId/IncidentId' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%incident%num%'
                       OR cb.column_name_lower LIKE '%event%num%'
                       OR cb.column_name_lower LIKE '%call%num%'
                       OR cb.column_name_lower LIKE '%cfs%'
                       OR cb.column_name_lower LIKE '%cad%number%'
                       OR cb.column_name_lower IN ('number', 'num1') THEN ', Number' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%case%'
                       OR cb.column_name_lower LIKE '%report%'
                       OR cb.column_name_lower LIKE '%oca%' THEN ', CaseNumber' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%type%'
                       OR cb.column_name_lower LIKE '%nature%'
                       OR cb.column_name_lower LIKE '%problem%'
                       OR cb.column_name_lower LIKE '%class%'
                       OR cb.column_name_lower LIKE '%offense%' THEN ', IncidentType/AgencyType' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%initial%'
                       OR cb.column_name_lower LIKE '%original%' THEN ', InitialIncidentType/InitialLocation' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%caller%'
                       OR cb.column_name_lower LIKE '%phone%'
                       OR cb.column_name_lower LIKE '%callback%'
                       OR cb.column_name_lower LIKE '%rp%' THEN ', CallerName/CallerNumber' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%agency%'
                       OR cb.column_name_lower LIKE '%jurisdiction%'
                       OR cb.column_name_lower LIKE '%department%'
                       OR cb.column_name_lower LIKE '%ori%' THEN ', Agency/AgencyType' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%disposition%'
                       OR cb.column_name_lower LIKE '%close%code%'
                       OR cb.column_name_lower LIKE '%cancel%reason%'
                       OR cb.column_name_lower LIKE '%outcome%' THEN ', Disposition' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%address%'
                       OR cb.column_name_lower LIKE '%location%'
                       OR cb.column_name_lower LIKE '%locdesc%'
                       OR cb.column_name_lower LIKE '%fulladdr%'
                       OR cb.column_name_lower LIKE '%full_addr%' THEN ', Location/InitialLocation' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%commonplace%'
                       OR cb.column_name_lower LIKE '%place%'
                       OR cb.column_name_lower LIKE '%premise%'
                       OR cb.column_name_lower LIKE '%landmark%'
                       OR cb.column_name_lower LIKE '%facility%'
                       OR cb.column_name_lower LIKE '%businessname%'
                       OR cb.column_name_lower LIKE '%locationname%' THEN ', LocationName' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%streetnum%'
                       OR cb.column_name_lower LIKE '%streetno%'
                       OR cb.column_name_lower LIKE '%housenum%'
                       OR cb.column_name_lower LIKE '%house%num%'
                       OR cb.column_name_lower LIKE '%addrnum%'
                       OR cb.column_name_lower LIKE '%addressnum%' THEN ', StreetNumber' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%streetname%'
                       OR cb.column_name_lower LIKE '%roadname%'
                       OR cb.column_name_lower LIKE '%addrstreet%'
                       OR cb.column_name_lower LIKE '%addressstreet%'
                       OR (cb.column_name_lower LIKE '%street%' AND cb.column_name_lower NOT LIKE '%streetnum%' AND cb.column_name_lower NOT LIKE '%streetno%' AND cb.column_name_lower NOT LIKE '%crossstreet%')
                       OR cb.column_name_lower LIKE '%road%'
                       OR cb.column_name_lower LIKE '%highway%' THEN ', StreetName' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%apartment%'
                       OR cb.column_name_lower LIKE '%apt%'
                       OR cb.column_name_lower LIKE '%suite%'
                       OR cb.column_name_lower LIKE '%unit%'
                       OR cb.column_name_lower LIKE '%room%'
                       OR cb.column_name_lower LIKE '%subaddr%' THEN ', Apartment' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%building%'
                       OR cb.column_name_lower LIKE '%bldg%'
                       OR cb.column_name_lower LIKE '%tower%' THEN ', Building' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%floor%'
                       OR cb.column_name_lower LIKE '%level%'
                       OR cb.column_name_lower LIKE '%story%' THEN ', Floor' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%city%'
                       OR cb.column_name_lower LIKE '%town%' THEN ', City' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%municip%'
                       OR cb.column_name_lower LIKE '%township%'
                       OR cb.column_name_lower LIKE '%borough%'
                       OR cb.column_name_lower LIKE '%boro%'
                       OR cb.column_name_lower LIKE '%jurisdiction%' THEN ', Municipality' ELSE '' END ||
                CASE WHEN cb.column_name_lower = 'state'
                       OR cb.column_name_lower LIKE '%province%'
                       OR cb.column_name_lower LIKE '%statecode%' THEN ', State' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%zip%'
                       OR cb.column_name_lower LIKE '%postal%' THEN ', Zip' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%subdivision%'
                       OR cb.column_name_lower LIKE '%neighborhood%'
                       OR cb.column_name_lower LIKE '%neighbourhood%'
                       OR cb.column_name_lower LIKE '%development%' THEN ', Subdivision' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%crossstreet1%'
                       OR cb.column_name_lower LIKE '%cross_street_1%'
                       OR cb.column_name_lower LIKE '%xstreet1%'
                       OR cb.column_name_lower LIKE '%intersect1%'
                       OR cb.column_name_lower LIKE '%fromstreet%' THEN ', CrossStreet1' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%crossstreet2%'
                       OR cb.column_name_lower LIKE '%cross_street_2%'
                       OR cb.column_name_lower LIKE '%xstreet2%'
                       OR cb.column_name_lower LIKE '%intersect2%'
                       OR cb.column_name_lower LIKE '%tostreet%' THEN ', CrossStreet2' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%mappage%'
                       OR cb.column_name_lower LIKE '%map_page%'
                       OR cb.column_name_lower LIKE '%mapgrid%'
                       OR cb.column_name_lower LIKE '%map_grid%'
                       OR cb.column_name_lower LIKE '%atlas%'
                       OR cb.column_name_lower LIKE '%grid%' THEN ', MapPage' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%county%' THEN ', County' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%predir%'
                       OR cb.column_name_lower LIKE '%pre_dir%'
                       OR cb.column_name_lower LIKE '%postdir%'
                       OR cb.column_name_lower LIKE '%post_dir%'
                       OR cb.column_name_lower LIKE '%directional%'
                       OR cb.column_name_lower LIKE '%quadrant%'
                       OR cb.column_name_lower LIKE '%compass%'
                       OR cb.column_name_lower LIKE '%fromto%'
                       OR cb.column_name_lower LIKE '%intersectdir%' THEN ', AdditionalIncidentFields (directional/location component)' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%lat%' THEN ', Latitude' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%lon%'
                       OR cb.column_name_lower LIKE '%lng%' THEN ', Longitude' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%priority%'
                       OR cb.column_name_lower LIKE '%grade%' THEN ', Priority' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%position%'
                       OR cb.column_name_lower LIKE '%workstation%'
                       OR cb.column_name_lower LIKE '%terminal%'
                       OR cb.column_name_lower LIKE '%desk%' THEN ', CallPosition' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%taker%'
                       OR cb.column_name_lower LIKE '%operator%'
                       OR cb.column_name_lower LIKE '%entereduser%'
                       OR cb.column_name_lower LIKE '%entered_by%'
                       OR cb.column_name_lower LIKE '%createdby%' THEN ', CallTakerId/CallTakerName/NoteBy' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%source%'
                       OR cb.column_name_lower LIKE '%origin%' THEN ', CallSource' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%received%'
                       OR cb.column_name_lower LIKE '%recv%'
                       OR cb.column_name_lower LIKE '%created%'
                       OR cb.column_name_lower LIKE '%create%'
                       OR cb.column_name_lower LIKE '%opened%'
                       OR cb.column_name_lower LIKE '%entered%' THEN ', IncidentDate/CallReceivedTime/NoteAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%pickup%'
                       OR cb.column_name_lower LIKE '%answer%' THEN ', CallPickupTime' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%hangup%'
                       OR cb.column_name_lower LIKE '%disconnect%' THEN ', CallHangupTime' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%closed%'
                       OR cb.column_name_lower LIKE '%cleared%'
                       OR cb.column_name_lower LIKE '%complete%'
                       OR cb.column_name_lower LIKE '%finished%' THEN ', ClosedAt/ClearedAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%queue%'
                       OR cb.column_name_lower LIKE '%pending%' THEN ', DispatchQueueAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%beat%'
                       OR cb.column_name_lower LIKE '%district%'
                       OR cb.column_name_lower LIKE '%zone%'
                       OR cb.column_name_lower LIKE '%sector%'
                       OR cb.column_name_lower LIKE '%area%' THEN ', ResponseArea' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%radio%'
                       OR cb.column_name_lower LIKE '%channel%'
                       OR cb.column_name_lower LIKE '%talkgroup%' THEN ', RadioChannel' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%parent%'
                       OR cb.column_name_lower LIKE '%child%'
                       OR cb.column_name_lower LIKE '%related%'
                       OR cb.column_name_lower LIKE '%linked%'
                       OR cb.column_name_lower LIKE '%master%' THEN ', RelatedSysId/RelatedIncidentType' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%narrative%'
                       OR cb.column_name_lower LIKE '%note%'
                       OR cb.column_name_lower LIKE '%comment%'
                       OR cb.column_name_lower LIKE '%remark%'
                       OR cb.column_name_lower LIKE '%description%' THEN ', Note/AdditionalContext' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%unit%' THEN ', UnitName' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%personnel%'
                       OR cb.column_name_lower LIKE '%employee%'
                       OR cb.column_name_lower LIKE '%badge%'
                       OR cb.column_name_lower LIKE '%officer%'
                       OR cb.column_name_lower LIKE '%responder%' THEN ', PersonnelId' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%dispatch%' THEN ', DispatchedBy/DispatchedAt/DispatchQueueAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%enroute%'
                       OR cb.column_name_lower LIKE '%en_route%' THEN ', EnrouteAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%arriv%' THEN ', ArrivedAt' ELSE '' END AS sollevia_field_hints_raw,
                CASE WHEN cb.column_name_lower LIKE '%incident%'
                       OR cb.column_name_lower LIKE '%call%'
                       OR cb.column_name_lower LIKE '%event%'
                       OR cb.column_name_lower LIKE '%cfs%'
                       OR cb.column_name_lower LIKE '%cad%'
                       OR cb.column_name_lower LIKE '%address%'
                       OR cb.column_name_lower LIKE '%location%'
                       OR cb.column_name_lower LIKE '%street%'
                       OR cb.column_name_lower LIKE '%city%'
                       OR cb.column_name_lower LIKE '%county%'
                       OR cb.column_name_lower LIKE '%zip%'
                       OR cb.column_name_lower LIKE '%cross%'
                       OR cb.column_name_lower LIKE '%intersect%' THEN ', Incident' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%narrative%'
                       OR cb.column_name_lower LIKE '%note%'
                       OR cb.column_name_lower LIKE '%comment%'
                       OR cb.column_name_lower LIKE '%remark%' THEN ', Notes' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%unit%'
                       OR cb.column_name_lower LIKE '%dispatch%'
                       OR cb.column_name_lower LIKE '%enroute%'
                       OR cb.column_name_lower LIKE '%arriv%'
                       OR cb.column_name_lower LIKE '%clear%' THEN ', Responders' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%user%'
                       OR cb.column_name_lower LIKE '%personnel%'
                       OR cb.column_name_lower LIKE '%employee%'
                       OR cb.column_name_lower LIKE '%badge%'
                       OR cb.column_name_lower LIKE '%officer%' THEN ', Personnel/User' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%code%'
                       OR cb.column_name_lower LIKE '%lookup%'
                       OR cb.column_name_lower LIKE '%description%'
                       OR cb.column_name_lower LIKE '%name%' THEN ', Lookup' ELSE '' END AS column_role_hints_raw
            FROM columns_base cb
        ),
        column_hints AS (
            SELECT
                chr.object_id,
                chr.schema_name,
                chr.object_name,
                chr.full_name,
                chr.full_name_lower,
                chr.object_type,
                chr.column_id,
                chr.column_name,
                chr.column_name_lower,
                chr.data_type,
                chr.max_length,
                chr.numeric_precision,
                chr.numeric_scale,
                chr.is_nullable,
                chr.is_identity,
                chr.is_computed,
                LTRIM(chr.sollevia_field_hints_raw, ', ') AS sollevia_field_hints,
                LTRIM(chr.column_role_hints_raw, ', ') AS column_role_hints
            FROM column_hints_raw chr
        ),
        object_scores_base AS (
            SELECT
                c.object_id,
                c.schema_name,
                c.object_name,
                c.full_name,
                c.full_name_lower,
                c.object_type,
                COUNT(*) AS column_count,
                MAX(o.approx_rows) AS approx_rows,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%incident%' OR c.full_name_lower LIKE '%call%' OR c.full_name_lower LIKE '%event%' OR c.full_name_lower LIKE '%cfs%' THEN 8 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%incident%' OR c.column_name_lower LIKE '%call%' OR c.column_name_lower LIKE '%event%' OR c.column_name_lower LIKE '%cfs%' THEN 3 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%SysId%' OR c.sollevia_field_hints LIKE '%Number%' OR c.sollevia_field_hints LIKE '%IncidentDate%' OR c.sollevia_field_hints LIKE '%ClosedAt%' THEN 5 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%Location%' OR c.sollevia_field_hints LIKE '%Disposition%' OR c.sollevia_field_hints LIKE '%Agency%' OR c.sollevia_field_hints LIKE '%Caller%' THEN 4 ELSE 0 END) AS incident_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%narrative%' OR c.full_name_lower LIKE '%note%' OR c.full_name_lower LIKE '%comment%' OR c.full_name_lower LIKE '%remark%' THEN 10 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%narrative%' OR c.column_name_lower LIKE '%note%' OR c.column_name_lower LIKE '%comment%' OR c.column_name_lower LIKE '%remark%' THEN 6 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%Note%' THEN 5 ELSE 0 END) AS note_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%unit%' OR c.full_name_lower LIKE '%dispatch%' OR c.full_name_lower LIKE '%responder%' THEN 10 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%unit%' OR c.column_name_lower LIKE '%dispatch%' OR c.column_name_lower LIKE '%enroute%' OR c.column_name_lower LIKE '%arriv%' OR c.column_name_lower LIKE '%clear%' THEN 5 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%UnitName%' OR c.sollevia_field_hints LIKE '%DispatchedAt%' OR c.sollevia_field_hints LIKE '%EnrouteAt%' OR c.sollevia_field_hints LIKE '%ArrivedAt%' OR c.sollevia_field_hints LIKE '%ClearedAt%' THEN 5 ELSE 0 END) AS responder_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%user%' OR c.full_name_lower LIKE '%personnel%' OR c.full_name_lower LIKE '%employee%' OR c.full_name_lower LIKE '%officer%' THEN 10 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%user%' OR c.column_name_lower LIKE '%personnel%' OR c.column_name_lower LIKE '%employee%' OR c.column_name_lower LIKE '%badge%' OR c.column_name_lower LIKE '%officer%' OR c.column_name_lower LIKE '%login%' THEN 5 ELSE 0 END) AS personnel_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%code%' OR c.full_name_lower LIKE '%lookup%' OR c.full_name_lower LIKE '%type%' OR c.full_name_lower LIKE '%disposition%' THEN 8 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower IN ('code', 'description', 'name', 'type')
                          OR c.column_name_lower LIKE '%code%'
                          OR c.column_name_lower LIKE '%description%'
                          OR c.column_name_lower LIKE '%lookup%'
                          OR c.column_name_lower LIKE '%name%' THEN 4 ELSE 0 END) AS lookup_score
            FROM column_hints c
            INNER JOIN objects o
                ON o.object_id = c.object_id
            GROUP BY
                c.object_id,
                c.schema_name,
                c.object_name,
                c.full_name,
                c.full_name_lower,
                c.object_type
        ),
        object_scores AS (
            SELECT
                osb.object_id,
                osb.schema_name,
                osb.object_name,
                osb.full_name,
                osb.full_name_lower,
                osb.object_type,
                osb.column_count,
                osb.approx_rows,
                osb.incident_score,
                osb.note_score,
                osb.responder_score,
                osb.personnel_score,
                osb.lookup_score,
                CASE
                    WHEN osb.note_score >= osb.incident_score AND osb.note_score >= osb.responder_score AND osb.note_score >= osb.personnel_score AND osb.note_score >= osb.lookup_score AND osb.note_score > 0 THEN 'notes_or_narratives'
                    WHEN osb.responder_score >= osb.incident_score AND osb.responder_score >= osb.note_score AND osb.responder_score >= osb.personnel_score AND osb.responder_score >= osb.lookup_score AND osb.responder_score > 0 THEN 'units_or_responders'
                    WHEN osb.personnel_score >= osb.incident_score AND osb.personnel_score >= osb.note_score AND osb.personnel_score >= osb.responder_score AND osb.personnel_score >= osb.lookup_score AND osb.personnel_score > 0 THEN 'personnel_or_users'
                    WHEN osb.lookup_score >= osb.incident_score AND osb.lookup_score >= osb.note_score AND osb.lookup_score >= osb.responder_score AND osb.lookup_score >= osb.personnel_score AND osb.lookup_score > 0 THEN 'lookup_or_codes'
                    WHEN osb.incident_score > 0 THEN 'incidents_or_calls'
                    ELSE 'unknown'
                END AS role_guess
            FROM object_scores_base osb
        ),
        ranked_sort_columns AS (
            SELECT
                c.object_id,
                c.column_name,
                c.data_type,
                ROW_NUMBER() OVER (
                    PARTITION BY c.object_id
                    ORDER BY
                        CASE
                            WHEN c.column_name_lower LIKE '%closed%' OR c.column_name_lower LIKE '%clear%' OR c.column_name_lower LIKE '%complete%' THEN 1
                            WHEN c.column_name_lower LIKE '%received%' OR c.column_name_lower LIKE '%created%' OR c.column_name_lower LIKE '%create%' OR c.column_name_lower LIKE '%opened%' THEN 2
                            WHEN c.column_name_lower LIKE '%dispatch%' OR c.column_name_lower LIKE '%entered%' THEN 3
                            WHEN c.data_type IN ('DATE', 'TIMESTAMP', 'TIMESTAMP WITH TIME ZONE', 'TIMESTAMP WITH LOCAL TIME ZONE') THEN 4
                            ELSE 5
                        END,
                        c.column_id
                ) AS sort_rank
            FROM column_hints c
            WHERE c.data_type IN ('DATE', 'TIMESTAMP', 'TIMESTAMP WITH TIME ZONE', 'TIMESTAMP WITH LOCAL TIME ZONE')
               OR (
                    c.data_type IN ('CHAR', 'NCHAR', 'VARCHAR2', 'NVARCHAR2')
                    AND (
                        c.column_name_lower LIKE '%date%'
                        OR c.column_name_lower LIKE '%time%'
                        OR c.column_name_lower LIKE '%closed%'
                        OR c.column_name_lower LIKE '%clear%'
                        OR c.column_name_lower LIKE '%created%'
                        OR c.column_name_lower LIKE '%opened%'
                        OR c.column_name_lower LIKE '%received%'
                        OR c.column_name_lower LIKE '%dispatch%'
                        OR c.column_name_lower LIKE '%entered%'
                    )
               )
        ),
        sort_columns AS (
            SELECT object_id, column_name, data_type
            FROM ranked_sort_columns
            WHERE sort_rank = 1
        ),
        incident_targets_raw AS (
            SELECT
                'incidents_or_calls' AS role_guess,
                os.object_id,
                os.schema_name,
                os.object_name,
                os.full_name,
                sc.column_name AS sort_column,
                sc.data_type AS sort_data_type,
                ROW_NUMBER() OVER (ORDER BY os.incident_score DESC, NVL(os.approx_rows, 0) DESC, os.full_name) AS pick_rank
            FROM object_scores os
            LEFT JOIN sort_columns sc
                ON sc.object_id = os.object_id
            WHERE os.incident_score > 0
        ),
        note_targets_raw AS (
            SELECT
                'notes_or_narratives' AS role_guess,
                os.object_id,
                os.schema_name,
                os.object_name,
                os.full_name,
                sc.column_name AS sort_column,
                sc.data_type AS sort_data_type,
                ROW_NUMBER() OVER (ORDER BY os.note_score DESC, NVL(os.approx_rows, 0) DESC, os.full_name) AS pick_rank
            FROM object_scores os
            LEFT JOIN sort_columns sc
                ON sc.object_id = os.object_id
            WHERE os.note_score > 0
        ),
        responder_targets_raw AS (
            SELECT
                'units_or_responders' AS role_guess,
                os.object_id,
                os.schema_name,
                os.object_name,
                os.full_name,
                sc.column_name AS sort_column,
                sc.data_type AS sort_data_type,
                ROW_NUMBER() OVER (ORDER BY os.responder_score DESC, NVL(os.approx_rows, 0) DESC, os.full_name) AS pick_rank
            FROM object_scores os
            LEFT JOIN sort_columns sc
                ON sc.object_id = os.object_id
            WHERE os.responder_score > 0
        ),
        personnel_targets_raw AS (
            SELECT
                'personnel_or_users' AS role_guess,
                os.object_id,
                os.schema_name,
                os.object_name,
                os.full_name,
                sc.column_name AS sort_column,
                sc.data_type AS sort_data_type,
                ROW_NUMBER() OVER (ORDER BY os.personnel_score DESC, NVL(os.approx_rows, 0) DESC, os.full_name) AS pick_rank
            FROM object_scores os
            LEFT JOIN sort_columns sc
                ON sc.object_id = os.object_id
            WHERE os.personnel_score > 0
        ),
        lookup_targets_raw AS (
            SELECT
                'lookup_or_codes' AS role_guess,
                os.object_id,
                os.schema_name,
                os.object_name,
                os.full_name,
                sc.column_name AS sort_column,
                sc.data_type AS sort_data_type,
                ROW_NUMBER() OVER (ORDER BY os.lookup_score DESC, NVL(os.approx_rows, 0) DESC, os.full_name) AS pick_rank
            FROM object_scores os
            LEFT JOIN sort_columns sc
                ON sc.object_id = os.object_id
            WHERE os.lookup_score > 0
              AND NVL(os.approx_rows, 0) <= 50000
        ),
        incident_targets AS (
            SELECT * FROM incident_targets_raw WHERE pick_rank <= 4
        ),
        note_targets AS (
            SELECT * FROM note_targets_raw WHERE pick_rank <= 3
        ),
        responder_targets AS (
            SELECT * FROM responder_targets_raw WHERE pick_rank <= 3
        ),
        personnel_targets AS (
            SELECT * FROM personnel_targets_raw WHERE pick_rank <= 3
        ),
        lookup_targets AS (
            SELECT * FROM lookup_targets_raw WHERE pick_rank <= 6
        ),
        combined_targets AS (
            SELECT * FROM incident_targets
            UNION ALL
            SELECT * FROM note_targets
            UNION ALL
            SELECT * FROM responder_targets
            UNION ALL
            SELECT * FROM personnel_targets
            UNION ALL
            SELECT * FROM lookup_targets
        ),
        deduped_targets AS (
            SELECT
                ct.*,
                CASE ct.role_guess
                    WHEN 'incidents_or_calls' THEN 1
                    WHEN 'notes_or_narratives' THEN 2
                    WHEN 'units_or_responders' THEN 3
                    WHEN 'personnel_or_users' THEN 4
                    WHEN 'lookup_or_codes' THEN 5
                    ELSE 6
                END AS role_order,
                ROW_NUMBER() OVER (
                    PARTITION BY ct.object_id
                    ORDER BY
                        CASE ct.role_guess
                            WHEN 'incidents_or_calls' THEN 1
                            WHEN 'notes_or_narratives' THEN 2
                            WHEN 'units_or_responders' THEN 3
                            WHEN 'personnel_or_users' THEN 4
                            WHEN 'lookup_or_codes' THEN 5
                            ELSE 6
                        END
                ) AS dedup_rank
            FROM combined_targets ct
        ),
        sample_targets AS (
            SELECT
                ROW_NUMBER() OVER (ORDER BY role_order, full_name) AS sample_order,
                role_guess,
                object_id,
                schema_name,
                object_name,
                full_name,
                sort_column,
                sort_data_type
            FROM deduped_targets
            WHERE dedup_rank = 1
        )
        SELECT
            'sample_target_manifest' AS ResultSet,
            sample_order AS SampleOrder,
            role_guess AS RoleGuess,
            full_name AS FullName,
            sort_column AS SortColumn,
            sort_data_type AS SortDataType,
            25 AS RequestedSampleRows
        FROM sample_targets
        ORDER BY sample_order
        """,

        """
        -- For each incident-scoring candidate object, shows whether the source schema
        -- exposes each canonical CADIncidentRecord location sub-field as its own column,
        -- versus only a composite/full address column (Location/InitialLocation hint).
        WITH objects AS (
            SELECT
                ao.object_id,
                ao.owner AS schema_name,
                ao.object_name,
                'TABLE' AS object_type,
                at.num_rows AS approx_rows
            FROM all_objects ao
            INNER JOIN all_tables at
                ON at.owner = ao.owner
               AND at.table_name = ao.object_name
            WHERE ao.object_type = 'TABLE'
              AND ao.generated = 'N'
              AND ao.owner NOT LIKE 'APEX\_%' ESCAPE '\'
              AND ao.owner NOT IN (
                  'ANONYMOUS', 'APPQOSSYS', 'AUDSYS', 'CTXSYS', 'DBSNMP', 'DVF', 'DVSYS',
                  'FLOWS_FILES', 'GGSYS', 'GSMADMIN_INTERNAL', 'GSMCATUSER', 'GSMUSER',
                  'LBACSYS', 'MDSYS', 'OJVMSYS', 'OLAPSYS', 'ORACLE_OCM', 'ORDDATA',
                  'ORDSYS', 'OUTLN', 'PUBLIC', 'REMOTE_SCHEDULER_AGENT', 'SYS',
                  'SYSBACKUP', 'SYSDG', 'SYSKM', 'SYSTEM', 'WMSYS', 'XDB'
              )
              AND ao.object_name NOT LIKE 'BIN$%'
              AND NVL(at.nested, 'NO') = 'NO'
              AND NVL(at.secondary, 'N') = 'N'
            UNION ALL
            SELECT
                ao.object_id,
                ao.owner AS schema_name,
                ao.object_name,
                'VIEW' AS object_type,
                CAST(NULL AS NUMBER) AS approx_rows
            FROM all_objects ao
            INNER JOIN all_views av
                ON av.owner = ao.owner
               AND av.view_name = ao.object_name
            WHERE ao.object_type = 'VIEW'
              AND ao.generated = 'N'
              AND ao.owner NOT LIKE 'APEX\_%' ESCAPE '\'
              AND ao.owner NOT IN (
                  'ANONYMOUS', 'APPQOSSYS', 'AUDSYS', 'CTXSYS', 'DBSNMP', 'DVF', 'DVSYS',
                  'FLOWS_FILES', 'GGSYS', 'GSMADMIN_INTERNAL', 'GSMCATUSER', 'GSMUSER',
                  'LBACSYS', 'MDSYS', 'OJVMSYS', 'OLAPSYS', 'ORACLE_OCM', 'ORDDATA',
                  'ORDSYS', 'OUTLN', 'PUBLIC', 'REMOTE_SCHEDULER_AGENT', 'SYS',
                  'SYSBACKUP', 'SYSDG', 'SYSKM', 'SYSTEM', 'WMSYS', 'XDB'
              )
              AND ao.object_name NOT LIKE 'BIN$%'
        ),
        columns_base AS (
            SELECT
                o.object_id,
                o.schema_name,
                o.object_name,
                o.schema_name || '.' || o.object_name AS full_name,
                LOWER(o.schema_name || '.' || o.object_name) AS full_name_lower,
                o.object_type,
                c.column_id,
                c.column_name,
                LOWER(c.column_name) AS column_name_lower,
                c.data_type,
                c.data_length AS max_length,
                c.data_precision AS numeric_precision,
                c.data_scale AS numeric_scale,
                CASE WHEN c.nullable = 'Y' THEN 1 ELSE 0 END AS is_nullable,
                CASE WHEN idc.column_name IS NOT NULL THEN 1 ELSE 0 END AS is_identity,
                CASE WHEN c.virtual_column = 'YES' THEN 1 ELSE 0 END AS is_computed
            FROM objects o
            INNER JOIN all_tab_cols c
                ON c.owner = o.schema_name
               AND c.table_name = o.object_name
               AND c.hidden_column = 'NO'
            LEFT JOIN all_tab_identity_cols idc
                ON idc.owner = c.owner
               AND idc.table_name = c.table_name
               AND idc.column_name = c.column_name
        ),
        column_hints_raw AS (
            SELECT
                cb.*,
                CASE WHEN cb.column_name_lower IN ('id', 'callid', 'incidentid', 'eventid', 'cadid', 'cfsid', 'callkey')
                       OR cb.column_name_lower LIKE '%incident%id%'
                       OR cb.column_name_lower LIKE '%event%id%'
                       OR cb.column_name_lower LIKE '%call%id%'
                       OR cb.column_name_lower LIKE '%recordserial%' THEN ', SysId/IncidentId' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%incident%num%'
                       OR cb.column_name_lower LIKE '%event%num%'
                       OR cb.column_name_lower LIKE '%call%num%'
                       OR cb.column_name_lower LIKE '%cfs%'
                       OR cb.column_name_lower LIKE '%cad%number%'
                       OR cb.column_name_lower IN ('number', 'num1') THEN ', Number' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%case%'
                       OR cb.column_name_lower LIKE '%report%'
                       OR cb.column_name_lower LIKE '%oca%' THEN ', CaseNumber' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%type%'
                       OR cb.column_name_lower LIKE '%nature%'
                       OR cb.column_name_lower LIKE '%problem%'
                       OR cb.column_name_lower LIKE '%class%'
                       OR cb.column_name_lower LIKE '%offense%' THEN ', IncidentType/AgencyType' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%initial%'
                       OR cb.column_name_lower LIKE '%original%' THEN ', InitialIncidentType/InitialLocation' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%caller%'
                       OR cb.column_name_lower LIKE '%phone%'
                       OR cb.column_name_lower LIKE '%callback%'
                       OR cb.column_name_lower LIKE '%rp%' THEN ', CallerName/CallerNumber' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%agency%'
                       OR cb.column_name_lower LIKE '%jurisdiction%'
                       OR cb.column_name_lower LIKE '%department%'
                       OR cb.column_name_lower LIKE '%ori%' THEN ', Agency/AgencyType' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%disposition%'
                       OR cb.column_name_lower LIKE '%close%code%'
                       OR cb.column_name_lower LIKE '%cancel%reason%'
                       OR cb.column_name_lower LIKE '%outcome%' THEN ', Disposition' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%address%'
                       OR cb.column_name_lower LIKE '%location%'
                       OR cb.column_name_lower LIKE '%locdesc%'
                       OR cb.column_name_lower LIKE '%fulladdr%'
                       OR cb.column_name_lower LIKE '%full_addr%' THEN ', Location/InitialLocation' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%commonplace%'
                       OR cb.column_name_lower LIKE '%place%'
                       OR cb.column_name_lower LIKE '%premise%'
                       OR cb.column_name_lower LIKE '%landmark%'
                       OR cb.column_name_lower LIKE '%facility%'
                       OR cb.column_name_lower LIKE '%businessname%'
                       OR cb.column_name_lower LIKE '%locationname%' THEN ', LocationName' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%streetnum%'
                       OR cb.column_name_lower LIKE '%streetno%'
                       OR cb.column_name_lower LIKE '%housenum%'
                       OR cb.column_name_lower LIKE '%house%num%'
                       OR cb.column_name_lower LIKE '%addrnum%'
                       OR cb.column_name_lower LIKE '%addressnum%' THEN ', StreetNumber' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%streetname%'
                       OR cb.column_name_lower LIKE '%roadname%'
                       OR cb.column_name_lower LIKE '%addrstreet%'
                       OR cb.column_name_lower LIKE '%addressstreet%'
                       OR (cb.column_name_lower LIKE '%street%' AND cb.column_name_lower NOT LIKE '%streetnum%' AND cb.column_name_lower NOT LIKE '%streetno%' AND cb.column_name_lower NOT LIKE '%crossstreet%')
                       OR cb.column_name_lower LIKE '%road%'
                       OR cb.column_name_lower LIKE '%highway%' THEN ', StreetName' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%apartment%'
                       OR cb.column_name_lower LIKE '%apt%'
                       OR cb.column_name_lower LIKE '%suite%'
                       OR cb.column_name_lower LIKE '%unit%'
                       OR cb.column_name_lower LIKE '%room%'
                       OR cb.column_name_lower LIKE '%subaddr%' THEN ', Apartment' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%building%'
                       OR cb.column_name_lower LIKE '%bldg%'
                       OR cb.column_name_lower LIKE '%tower%' THEN ', Building' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%floor%'
                       OR cb.column_name_lower LIKE '%level%'
                       OR cb.column_name_lower LIKE '%story%' THEN ', Floor' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%city%'
                       OR cb.column_name_lower LIKE '%town%' THEN ', City' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%municip%'
                       OR cb.column_name_lower LIKE '%township%'
                       OR cb.column_name_lower LIKE '%borough%'
                       OR cb.column_name_lower LIKE '%boro%'
                       OR cb.column_name_lower LIKE '%jurisdiction%' THEN ', Municipality' ELSE '' END ||
                CASE WHEN cb.column_name_lower = 'state'
                       OR cb.column_name_lower LIKE '%province%'
                       OR cb.column_name_lower LIKE '%statecode%' THEN ', State' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%zip%'
                       OR cb.column_name_lower LIKE '%postal%' THEN ', Zip' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%subdivision%'
                       OR cb.column_name_lower LIKE '%neighborhood%'
                       OR cb.column_name_lower LIKE '%neighbourhood%'
                       OR cb.column_name_lower LIKE '%development%' THEN ', Subdivision' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%crossstreet1%'
                       OR cb.column_name_lower LIKE '%cross_street_1%'
                       OR cb.column_name_lower LIKE '%xstreet1%'
                       OR cb.column_name_lower LIKE '%intersect1%'
                       OR cb.column_name_lower LIKE '%fromstreet%' THEN ', CrossStreet1' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%crossstreet2%'
                       OR cb.column_name_lower LIKE '%cross_street_2%'
                       OR cb.column_name_lower LIKE '%xstreet2%'
                       OR cb.column_name_lower LIKE '%intersect2%'
                       OR cb.column_name_lower LIKE '%tostreet%' THEN ', CrossStreet2' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%mappage%'
                       OR cb.column_name_lower LIKE '%map_page%'
                       OR cb.column_name_lower LIKE '%mapgrid%'
                       OR cb.column_name_lower LIKE '%map_grid%'
                       OR cb.column_name_lower LIKE '%atlas%'
                       OR cb.column_name_lower LIKE '%grid%' THEN ', MapPage' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%county%' THEN ', County' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%predir%'
                       OR cb.column_name_lower LIKE '%pre_dir%'
                       OR cb.column_name_lower LIKE '%postdir%'
                       OR cb.column_name_lower LIKE '%post_dir%'
                       OR cb.column_name_lower LIKE '%directional%'
                       OR cb.column_name_lower LIKE '%quadrant%'
                       OR cb.column_name_lower LIKE '%compass%'
                       OR cb.column_name_lower LIKE '%fromto%'
                       OR cb.column_name_lower LIKE '%intersectdir%' THEN ', AdditionalIncidentFields (directional/location component)' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%lat%' THEN ', Latitude' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%lon%'
                       OR cb.column_name_lower LIKE '%lng%' THEN ', Longitude' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%priority%'
                       OR cb.column_name_lower LIKE '%grade%' THEN ', Priority' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%position%'
                       OR cb.column_name_lower LIKE '%workstation%'
                       OR cb.column_name_lower LIKE '%terminal%'
                       OR cb.column_name_lower LIKE '%desk%' THEN ', CallPosition' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%taker%'
                       OR cb.column_name_lower LIKE '%operator%'
                       OR cb.column_name_lower LIKE '%entereduser%'
                       OR cb.column_name_lower LIKE '%entered_by%'
                       OR cb.column_name_lower LIKE '%createdby%' THEN ', CallTakerId/CallTakerName/NoteBy' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%source%'
                       OR cb.column_name_lower LIKE '%origin%' THEN ', CallSource' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%received%'
                       OR cb.column_name_lower LIKE '%recv%'
                       OR cb.column_name_lower LIKE '%created%'
                       OR cb.column_name_lower LIKE '%create%'
                       OR cb.column_name_lower LIKE '%opened%'
                       OR cb.column_name_lower LIKE '%entered%' THEN ', IncidentDate/CallReceivedTime/NoteAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%pickup%'
                       OR cb.column_name_lower LIKE '%answer%' THEN ', CallPickupTime' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%hangup%'
                       OR cb.column_name_lower LIKE '%disconnect%' THEN ', CallHangupTime' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%closed%'
                       OR cb.column_name_lower LIKE '%cleared%'
                       OR cb.column_name_lower LIKE '%complete%'
                       OR cb.column_name_lower LIKE '%finished%' THEN ', ClosedAt/ClearedAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%queue%'
                       OR cb.column_name_lower LIKE '%pending%' THEN ', DispatchQueueAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%beat%'
                       OR cb.column_name_lower LIKE '%district%'
                       OR cb.column_name_lower LIKE '%zone%'
                       OR cb.column_name_lower LIKE '%sector%'
                       OR cb.column_name_lower LIKE '%area%' THEN ', ResponseArea' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%radio%'
                       OR cb.column_name_lower LIKE '%channel%'
                       OR cb.column_name_lower LIKE '%talkgroup%' THEN ', RadioChannel' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%parent%'
                       OR cb.column_name_lower LIKE '%child%'
                       OR cb.column_name_lower LIKE '%related%'
                       OR cb.column_name_lower LIKE '%linked%'
                       OR cb.column_name_lower LIKE '%master%' THEN ', RelatedSysId/RelatedIncidentType' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%narrative%'
                       OR cb.column_name_lower LIKE '%note%'
                       OR cb.column_name_lower LIKE '%comment%'
                       OR cb.column_name_lower LIKE '%remark%'
                       OR cb.column_name_lower LIKE '%description%' THEN ', Note/AdditionalContext' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%unit%' THEN ', UnitName' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%personnel%'
                       OR cb.column_name_lower LIKE '%employee%'
                       OR cb.column_name_lower LIKE '%badge%'
                       OR cb.column_name_lower LIKE '%officer%'
                       OR cb.column_name_lower LIKE '%responder%' THEN ', PersonnelId' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%dispatch%' THEN ', DispatchedBy/DispatchedAt/DispatchQueueAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%enroute%'
                       OR cb.column_name_lower LIKE '%en_route%' THEN ', EnrouteAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%arriv%' THEN ', ArrivedAt' ELSE '' END AS sollevia_field_hints_raw,
                CASE WHEN cb.column_name_lower LIKE '%incident%'
                       OR cb.column_name_lower LIKE '%call%'
                       OR cb.column_name_lower LIKE '%event%'
                       OR cb.column_name_lower LIKE '%cfs%'
                       OR cb.column_name_lower LIKE '%cad%'
                       OR cb.column_name_lower LIKE '%address%'
                       OR cb.column_name_lower LIKE '%location%'
                       OR cb.column_name_lower LIKE '%street%'
                       OR cb.column_name_lower LIKE '%city%'
                       OR cb.column_name_lower LIKE '%county%'
                       OR cb.column_name_lower LIKE '%zip%'
                       OR cb.column_name_lower LIKE '%cross%'
                       OR cb.column_name_lower LIKE '%intersect%' THEN ', Incident' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%narrative%'
                       OR cb.column_name_lower LIKE '%note%'
                       OR cb.column_name_lower LIKE '%comment%'
                       OR cb.column_name_lower LIKE '%remark%' THEN ', Notes' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%unit%'
                       OR cb.column_name_lower LIKE '%dispatch%'
                       OR cb.column_name_lower LIKE '%enroute%'
                       OR cb.column_name_lower LIKE '%arriv%'
                       OR cb.column_name_lower LIKE '%clear%' THEN ', Responders' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%user%'
                       OR cb.column_name_lower LIKE '%personnel%'
                       OR cb.column_name_lower LIKE '%employee%'
                       OR cb.column_name_lower LIKE '%badge%'
                       OR cb.column_name_lower LIKE '%officer%' THEN ', Personnel/User' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%code%'
                       OR cb.column_name_lower LIKE '%lookup%'
                       OR cb.column_name_lower LIKE '%description%'
                       OR cb.column_name_lower LIKE '%name%' THEN ', Lookup' ELSE '' END AS column_role_hints_raw
            FROM columns_base cb
        ),
        column_hints AS (
            SELECT
                chr.object_id,
                chr.schema_name,
                chr.object_name,
                chr.full_name,
                chr.full_name_lower,
                chr.object_type,
                chr.column_id,
                chr.column_name,
                chr.column_name_lower,
                chr.data_type,
                chr.max_length,
                chr.numeric_precision,
                chr.numeric_scale,
                chr.is_nullable,
                chr.is_identity,
                chr.is_computed,
                LTRIM(chr.sollevia_field_hints_raw, ', ') AS sollevia_field_hints,
                LTRIM(chr.column_role_hints_raw, ', ') AS column_role_hints
            FROM column_hints_raw chr
        ),
        object_scores_base AS (
            SELECT
                c.object_id,
                c.schema_name,
                c.object_name,
                c.full_name,
                c.full_name_lower,
                c.object_type,
                COUNT(*) AS column_count,
                MAX(o.approx_rows) AS approx_rows,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%incident%' OR c.full_name_lower LIKE '%call%' OR c.full_name_lower LIKE '%event%' OR c.full_name_lower LIKE '%cfs%' THEN 8 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%incident%' OR c.column_name_lower LIKE '%call%' OR c.column_name_lower LIKE '%event%' OR c.column_name_lower LIKE '%cfs%' THEN 3 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%SysId%' OR c.sollevia_field_hints LIKE '%Number%' OR c.sollevia_field_hints LIKE '%IncidentDate%' OR c.sollevia_field_hints LIKE '%ClosedAt%' THEN 5 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%Location%' OR c.sollevia_field_hints LIKE '%Disposition%' OR c.sollevia_field_hints LIKE '%Agency%' OR c.sollevia_field_hints LIKE '%Caller%' THEN 4 ELSE 0 END) AS incident_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%narrative%' OR c.full_name_lower LIKE '%note%' OR c.full_name_lower LIKE '%comment%' OR c.full_name_lower LIKE '%remark%' THEN 10 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%narrative%' OR c.column_name_lower LIKE '%note%' OR c.column_name_lower LIKE '%comment%' OR c.column_name_lower LIKE '%remark%' THEN 6 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%Note%' THEN 5 ELSE 0 END) AS note_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%unit%' OR c.full_name_lower LIKE '%dispatch%' OR c.full_name_lower LIKE '%responder%' THEN 10 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%unit%' OR c.column_name_lower LIKE '%dispatch%' OR c.column_name_lower LIKE '%enroute%' OR c.column_name_lower LIKE '%arriv%' OR c.column_name_lower LIKE '%clear%' THEN 5 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%UnitName%' OR c.sollevia_field_hints LIKE '%DispatchedAt%' OR c.sollevia_field_hints LIKE '%EnrouteAt%' OR c.sollevia_field_hints LIKE '%ArrivedAt%' OR c.sollevia_field_hints LIKE '%ClearedAt%' THEN 5 ELSE 0 END) AS responder_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%user%' OR c.full_name_lower LIKE '%personnel%' OR c.full_name_lower LIKE '%employee%' OR c.full_name_lower LIKE '%officer%' THEN 10 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%user%' OR c.column_name_lower LIKE '%personnel%' OR c.column_name_lower LIKE '%employee%' OR c.column_name_lower LIKE '%badge%' OR c.column_name_lower LIKE '%officer%' OR c.column_name_lower LIKE '%login%' THEN 5 ELSE 0 END) AS personnel_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%code%' OR c.full_name_lower LIKE '%lookup%' OR c.full_name_lower LIKE '%type%' OR c.full_name_lower LIKE '%disposition%' THEN 8 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower IN ('code', 'description', 'name', 'type')
                          OR c.column_name_lower LIKE '%code%'
                          OR c.column_name_lower LIKE '%description%'
                          OR c.column_name_lower LIKE '%lookup%'
                          OR c.column_name_lower LIKE '%name%' THEN 4 ELSE 0 END) AS lookup_score
            FROM column_hints c
            INNER JOIN objects o
                ON o.object_id = c.object_id
            GROUP BY
                c.object_id,
                c.schema_name,
                c.object_name,
                c.full_name,
                c.full_name_lower,
                c.object_type
        ),
        object_scores AS (
            SELECT
                osb.object_id,
                osb.schema_name,
                osb.object_name,
                osb.full_name,
                osb.full_name_lower,
                osb.object_type,
                osb.column_count,
                osb.approx_rows,
                osb.incident_score,
                osb.note_score,
                osb.responder_score,
                osb.personnel_score,
                osb.lookup_score,
                CASE
                    WHEN osb.note_score >= osb.incident_score AND osb.note_score >= osb.responder_score AND osb.note_score >= osb.personnel_score AND osb.note_score >= osb.lookup_score AND osb.note_score > 0 THEN 'notes_or_narratives'
                    WHEN osb.responder_score >= osb.incident_score AND osb.responder_score >= osb.note_score AND osb.responder_score >= osb.personnel_score AND osb.responder_score >= osb.lookup_score AND osb.responder_score > 0 THEN 'units_or_responders'
                    WHEN osb.personnel_score >= osb.incident_score AND osb.personnel_score >= osb.note_score AND osb.personnel_score >= osb.responder_score AND osb.personnel_score >= osb.lookup_score AND osb.personnel_score > 0 THEN 'personnel_or_users'
                    WHEN osb.lookup_score >= osb.incident_score AND osb.lookup_score >= osb.note_score AND osb.lookup_score >= osb.responder_score AND osb.lookup_score >= osb.personnel_score AND osb.lookup_score > 0 THEN 'lookup_or_codes'
                    WHEN osb.incident_score > 0 THEN 'incidents_or_calls'
                    ELSE 'unknown'
                END AS role_guess
            FROM object_scores_base osb
        ),
        location_field_flags AS (
            SELECT
                os.object_id,
                os.role_guess,
                os.schema_name,
                os.object_name,
                os.full_name,
                MAX(CASE WHEN c.sollevia_field_hints LIKE '%LocationName%' THEN 1 ELSE 0 END) AS has_location_name,
                MAX(CASE WHEN c.sollevia_field_hints LIKE '%StreetNumber%' THEN 1 ELSE 0 END) AS has_street_number,
                MAX(CASE WHEN c.sollevia_field_hints LIKE '%StreetName%' THEN 1 ELSE 0 END) AS has_street_name,
                MAX(CASE WHEN c.sollevia_field_hints LIKE '%Apartment%' THEN 1 ELSE 0 END) AS has_apartment,
                MAX(CASE WHEN c.sollevia_field_hints LIKE '%Building%' THEN 1 ELSE 0 END) AS has_building,
                MAX(CASE WHEN c.sollevia_field_hints LIKE '%Floor%' THEN 1 ELSE 0 END) AS has_floor,
                MAX(CASE WHEN c.sollevia_field_hints LIKE '%City%' THEN 1 ELSE 0 END) AS has_city,
                MAX(CASE WHEN c.sollevia_field_hints LIKE '%Municipality%' THEN 1 ELSE 0 END) AS has_municipality,
                MAX(CASE WHEN c.sollevia_field_hints LIKE '%State%' THEN 1 ELSE 0 END) AS has_state,
                MAX(CASE WHEN c.sollevia_field_hints LIKE '%Zip%' THEN 1 ELSE 0 END) AS has_zip,
                MAX(CASE WHEN c.sollevia_field_hints LIKE '%Subdivision%' THEN 1 ELSE 0 END) AS has_subdivision,
                MAX(CASE WHEN c.sollevia_field_hints LIKE '%CrossStreet1%' THEN 1 ELSE 0 END) AS has_cross_street_1,
                MAX(CASE WHEN c.sollevia_field_hints LIKE '%CrossStreet2%' THEN 1 ELSE 0 END) AS has_cross_street_2,
                MAX(CASE WHEN c.sollevia_field_hints LIKE '%MapPage%' THEN 1 ELSE 0 END) AS has_map_page,
                MAX(CASE WHEN c.sollevia_field_hints LIKE '%County%' THEN 1 ELSE 0 END) AS has_county,
                MAX(CASE WHEN c.sollevia_field_hints LIKE '%directional%' THEN 1 ELSE 0 END) AS has_directional_component,
                MAX(CASE WHEN c.sollevia_field_hints LIKE '%Location/InitialLocation%' THEN 1 ELSE 0 END) AS has_composite_address
            FROM column_hints c
            INNER JOIN object_scores os
                ON os.object_id = c.object_id
            WHERE os.incident_score > 0
            GROUP BY
                os.object_id,
                os.role_guess,
                os.schema_name,
                os.object_name,
                os.full_name
        ),
        location_field_summary AS (
            SELECT
                lff.*,
                (has_location_name + has_street_number + has_street_name + has_apartment + has_building +
                 has_floor + has_city + has_municipality + has_state + has_zip + has_subdivision +
                 has_cross_street_1 + has_cross_street_2 + has_map_page + has_county) AS granular_field_count
            FROM location_field_flags lff
        )
        SELECT
            'cp124_location_readiness' AS ResultSet,
            role_guess AS RoleGuess,
            schema_name AS SchemaName,
            object_name AS ObjectName,
            full_name AS FullName,
            has_location_name AS HasLocationName,
            has_street_number AS HasStreetNumber,
            has_street_name AS HasStreetName,
            has_apartment AS HasApartment,
            has_building AS HasBuilding,
            has_floor AS HasFloor,
            has_city AS HasCity,
            has_municipality AS HasMunicipality,
            has_state AS HasState,
            has_zip AS HasZip,
            has_subdivision AS HasSubdivision,
            has_cross_street_1 AS HasCrossStreet1,
            has_cross_street_2 AS HasCrossStreet2,
            has_map_page AS HasMapPage,
            has_county AS HasCounty,
            has_directional_component AS HasDirectionalComponent,
            has_composite_address AS HasCompositeAddressColumn,
            granular_field_count AS GranularFieldCount,
            CASE
                WHEN granular_field_count = 0 AND has_composite_address = 0 THEN 'No location columns detected'
                WHEN granular_field_count = 0 THEN 'Composite address column only (no granular sub-fields)'
                WHEN has_composite_address = 0 THEN 'Granular sub-fields only (no composite address column)'
                ELSE 'Both granular sub-fields and a composite address column present'
            END AS ReadinessSummary
        FROM location_field_summary
        ORDER BY
            granular_field_count DESC,
            full_name
        """
    };

    /// <summary>
    /// The cursor repeats the manifest's pick logic with trimmed CTEs, so its sample_order equals
    /// SampleOrder as long as both copies stay identical. For each pick it builds a select list
    /// from visible columns, skipping BLOB, RAW, LONG RAW and BFILE and cutting CLOB, NCLOB and
    /// XMLTYPE to 4000 characters. It then trims the trailing two-character ", ". ORDER BY
    /// sort_column DESC sits inside the subquery so that ROWNUM &lt;= 25 keeps the top sorted rows.
    /// Any failure closes the DBMS_SQL cursor and returns a one-row sample_error set, and the loop
    /// continues. An object with no eligible columns yields no result set.
    /// </summary>
    public static readonly string Chunk2Sql = """
DECLARE
    c_sample_rows CONSTANT PLS_INTEGER := 25;

    CURSOR target_cur IS
        WITH objects AS (
            SELECT
                ao.object_id,
                ao.owner AS schema_name,
                ao.object_name,
                'TABLE' AS object_type,
                at.num_rows AS approx_rows
            FROM all_objects ao
            INNER JOIN all_tables at
                ON at.owner = ao.owner
               AND at.table_name = ao.object_name
            WHERE ao.object_type = 'TABLE'
              AND ao.generated = 'N'
              AND ao.owner NOT LIKE 'APEX\_%' ESCAPE '\'
              AND ao.owner NOT IN (
                  'ANONYMOUS', 'APPQOSSYS', 'AUDSYS', 'CTXSYS', 'DBSNMP', 'DVF', 'DVSYS',
                  'FLOWS_FILES', 'GGSYS', 'GSMADMIN_INTERNAL', 'GSMCATUSER', 'GSMUSER',
                  'LBACSYS', 'MDSYS', 'OJVMSYS', 'OLAPSYS', 'ORACLE_OCM', 'ORDDATA',
                  'ORDSYS', 'OUTLN', 'PUBLIC', 'REMOTE_SCHEDULER_AGENT', 'SYS',
                  'SYSBACKUP', 'SYSDG', 'SYSKM', 'SYSTEM', 'WMSYS', 'XDB'
              )
              AND ao.object_name NOT LIKE 'BIN$%'
              AND NVL(at.nested, 'NO') = 'NO'
              AND NVL(at.secondary, 'N') = 'N'
            UNION ALL
            SELECT
                ao.object_id,
                ao.owner AS schema_name,
                ao.object_name,
                'VIEW' AS object_type,
                CAST(NULL AS NUMBER) AS approx_rows
            FROM all_objects ao
            INNER JOIN all_views av
                ON av.owner = ao.owner
               AND av.view_name = ao.object_name
            WHERE ao.object_type = 'VIEW'
              AND ao.generated = 'N'
              AND ao.owner NOT LIKE 'APEX\_%' ESCAPE '\'
              AND ao.owner NOT IN (
                  'ANONYMOUS', 'APPQOSSYS', 'AUDSYS', 'CTXSYS', 'DBSNMP', 'DVF', 'DVSYS',
                  'FLOWS_FILES', 'GGSYS', 'GSMADMIN_INTERNAL', 'GSMCATUSER', 'GSMUSER',
                  'LBACSYS', 'MDSYS', 'OJVMSYS', 'OLAPSYS', 'ORACLE_OCM', 'ORDDATA',
                  'ORDSYS', 'OUTLN', 'PUBLIC', 'REMOTE_SCHEDULER_AGENT', 'SYS',
                  'SYSBACKUP', 'SYSDG', 'SYSKM', 'SYSTEM', 'WMSYS', 'XDB'
              )
              AND ao.object_name NOT LIKE 'BIN$%'
        ),
        columns_base AS (
            SELECT
                o.object_id,
                o.schema_name,
                o.object_name,
                o.schema_name || '.' || o.object_name AS full_name,
                LOWER(o.schema_name || '.' || o.object_name) AS full_name_lower,
                o.object_type,
                c.column_id,
                c.column_name,
                LOWER(c.column_name) AS column_name_lower,
                c.data_type,
                c.data_length AS max_length,
                c.data_precision AS numeric_precision,
                c.data_scale AS numeric_scale,
                CASE WHEN c.nullable = 'Y' THEN 1 ELSE 0 END AS is_nullable,
                CASE WHEN idc.column_name IS NOT NULL THEN 1 ELSE 0 END AS is_identity,
                CASE WHEN c.virtual_column = 'YES' THEN 1 ELSE 0 END AS is_computed
            FROM objects o
            INNER JOIN all_tab_cols c
                ON c.owner = o.schema_name
               AND c.table_name = o.object_name
               AND c.hidden_column = 'NO'
            LEFT JOIN all_tab_identity_cols idc
                ON idc.owner = c.owner
               AND idc.table_name = c.table_name
               AND idc.column_name = c.column_name
        ),
        column_hints_raw AS (
            SELECT
                cb.*,
                CASE WHEN cb.column_name_lower IN ('id', 'callid', 'incidentid', 'eventid', 'cadid', 'cfsid', 'callkey')
                       OR cb.column_name_lower LIKE '%incident%id%'
                       OR cb.column_name_lower LIKE '%event%id%'
                       OR cb.column_name_lower LIKE '%call%id%'
                       OR cb.column_name_lower LIKE '%recordserial%' THEN ', SysId/IncidentId' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%incident%num%'
                       OR cb.column_name_lower LIKE '%event%num%'
                       OR cb.column_name_lower LIKE '%call%num%'
                       OR cb.column_name_lower LIKE '%cfs%'
                       OR cb.column_name_lower LIKE '%cad%number%'
                       OR cb.column_name_lower IN ('number', 'num1') THEN ', Number' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%case%'
                       OR cb.column_name_lower LIKE '%report%'
                       OR cb.column_name_lower LIKE '%oca%' THEN ', CaseNumber' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%type%'
                       OR cb.column_name_lower LIKE '%nature%'
                       OR cb.column_name_lower LIKE '%problem%'
                       OR cb.column_name_lower LIKE '%class%'
                       OR cb.column_name_lower LIKE '%offense%' THEN ', IncidentType/AgencyType' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%initial%'
                       OR cb.column_name_lower LIKE '%original%' THEN ', InitialIncidentType/InitialLocation' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%caller%'
                       OR cb.column_name_lower LIKE '%phone%'
                       OR cb.column_name_lower LIKE '%callback%'
                       OR cb.column_name_lower LIKE '%rp%' THEN ', CallerName/CallerNumber' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%agency%'
                       OR cb.column_name_lower LIKE '%jurisdiction%'
                       OR cb.column_name_lower LIKE '%department%'
                       OR cb.column_name_lower LIKE '%ori%' THEN ', Agency/AgencyType' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%disposition%'
                       OR cb.column_name_lower LIKE '%close%code%'
                       OR cb.column_name_lower LIKE '%cancel%reason%'
                       OR cb.column_name_lower LIKE '%outcome%' THEN ', Disposition' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%address%'
                       OR cb.column_name_lower LIKE '%location%'
                       OR cb.column_name_lower LIKE '%locdesc%'
                       OR cb.column_name_lower LIKE '%fulladdr%'
                       OR cb.column_name_lower LIKE '%full_addr%' THEN ', Location/InitialLocation' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%commonplace%'
                       OR cb.column_name_lower LIKE '%place%'
                       OR cb.column_name_lower LIKE '%premise%'
                       OR cb.column_name_lower LIKE '%landmark%'
                       OR cb.column_name_lower LIKE '%facility%'
                       OR cb.column_name_lower LIKE '%businessname%'
                       OR cb.column_name_lower LIKE '%locationname%' THEN ', LocationName' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%streetnum%'
                       OR cb.column_name_lower LIKE '%streetno%'
                       OR cb.column_name_lower LIKE '%housenum%'
                       OR cb.column_name_lower LIKE '%house%num%'
                       OR cb.column_name_lower LIKE '%addrnum%'
                       OR cb.column_name_lower LIKE '%addressnum%' THEN ', StreetNumber' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%streetname%'
                       OR cb.column_name_lower LIKE '%roadname%'
                       OR cb.column_name_lower LIKE '%addrstreet%'
                       OR cb.column_name_lower LIKE '%addressstreet%'
                       OR (cb.column_name_lower LIKE '%street%' AND cb.column_name_lower NOT LIKE '%streetnum%' AND cb.column_name_lower NOT LIKE '%streetno%' AND cb.column_name_lower NOT LIKE '%crossstreet%')
                       OR cb.column_name_lower LIKE '%road%'
                       OR cb.column_name_lower LIKE '%highway%' THEN ', StreetName' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%apartment%'
                       OR cb.column_name_lower LIKE '%apt%'
                       OR cb.column_name_lower LIKE '%suite%'
                       OR cb.column_name_lower LIKE '%unit%'
                       OR cb.column_name_lower LIKE '%room%'
                       OR cb.column_name_lower LIKE '%subaddr%' THEN ', Apartment' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%building%'
                       OR cb.column_name_lower LIKE '%bldg%'
                       OR cb.column_name_lower LIKE '%tower%' THEN ', Building' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%floor%'
                       OR cb.column_name_lower LIKE '%level%'
                       OR cb.column_name_lower LIKE '%story%' THEN ', Floor' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%city%'
                       OR cb.column_name_lower LIKE '%town%' THEN ', City' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%municip%'
                       OR cb.column_name_lower LIKE '%township%'
                       OR cb.column_name_lower LIKE '%borough%'
                       OR cb.column_name_lower LIKE '%boro%'
                       OR cb.column_name_lower LIKE '%jurisdiction%' THEN ', Municipality' ELSE '' END ||
                CASE WHEN cb.column_name_lower = 'state'
                       OR cb.column_name_lower LIKE '%province%'
                       OR cb.column_name_lower LIKE '%statecode%' THEN ', State' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%zip%'
                       OR cb.column_name_lower LIKE '%postal%' THEN ', Zip' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%subdivision%'
                       OR cb.column_name_lower LIKE '%neighborhood%'
                       OR cb.column_name_lower LIKE '%neighbourhood%'
                       OR cb.column_name_lower LIKE '%development%' THEN ', Subdivision' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%crossstreet1%'
                       OR cb.column_name_lower LIKE '%cross_street_1%'
                       OR cb.column_name_lower LIKE '%xstreet1%'
                       OR cb.column_name_lower LIKE '%intersect1%'
                       OR cb.column_name_lower LIKE '%fromstreet%' THEN ', CrossStreet1' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%crossstreet2%'
                       OR cb.column_name_lower LIKE '%cross_street_2%'
                       OR cb.column_name_lower LIKE '%xstreet2%'
                       OR cb.column_name_lower LIKE '%intersect2%'
                       OR cb.column_name_lower LIKE '%tostreet%' THEN ', CrossStreet2' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%mappage%'
                       OR cb.column_name_lower LIKE '%map_page%'
                       OR cb.column_name_lower LIKE '%mapgrid%'
                       OR cb.column_name_lower LIKE '%map_grid%'
                       OR cb.column_name_lower LIKE '%atlas%'
                       OR cb.column_name_lower LIKE '%grid%' THEN ', MapPage' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%county%' THEN ', County' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%predir%'
                       OR cb.column_name_lower LIKE '%pre_dir%'
                       OR cb.column_name_lower LIKE '%postdir%'
                       OR cb.column_name_lower LIKE '%post_dir%'
                       OR cb.column_name_lower LIKE '%directional%'
                       OR cb.column_name_lower LIKE '%quadrant%'
                       OR cb.column_name_lower LIKE '%compass%'
                       OR cb.column_name_lower LIKE '%fromto%'
                       OR cb.column_name_lower LIKE '%intersectdir%' THEN ', AdditionalIncidentFields (directional/location component)' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%lat%' THEN ', Latitude' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%lon%'
                       OR cb.column_name_lower LIKE '%lng%' THEN ', Longitude' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%priority%'
                       OR cb.column_name_lower LIKE '%grade%' THEN ', Priority' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%position%'
                       OR cb.column_name_lower LIKE '%workstation%'
                       OR cb.column_name_lower LIKE '%terminal%'
                       OR cb.column_name_lower LIKE '%desk%' THEN ', CallPosition' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%taker%'
                       OR cb.column_name_lower LIKE '%operator%'
                       OR cb.column_name_lower LIKE '%entereduser%'
                       OR cb.column_name_lower LIKE '%entered_by%'
                       OR cb.column_name_lower LIKE '%createdby%' THEN ', CallTakerId/CallTakerName/NoteBy' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%source%'
                       OR cb.column_name_lower LIKE '%origin%' THEN ', CallSource' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%received%'
                       OR cb.column_name_lower LIKE '%recv%'
                       OR cb.column_name_lower LIKE '%created%'
                       OR cb.column_name_lower LIKE '%create%'
                       OR cb.column_name_lower LIKE '%opened%'
                       OR cb.column_name_lower LIKE '%entered%' THEN ', IncidentDate/CallReceivedTime/NoteAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%pickup%'
                       OR cb.column_name_lower LIKE '%answer%' THEN ', CallPickupTime' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%hangup%'
                       OR cb.column_name_lower LIKE '%disconnect%' THEN ', CallHangupTime' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%closed%'
                       OR cb.column_name_lower LIKE '%cleared%'
                       OR cb.column_name_lower LIKE '%complete%'
                       OR cb.column_name_lower LIKE '%finished%' THEN ', ClosedAt/ClearedAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%queue%'
                       OR cb.column_name_lower LIKE '%pending%' THEN ', DispatchQueueAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%beat%'
                       OR cb.column_name_lower LIKE '%district%'
                       OR cb.column_name_lower LIKE '%zone%'
                       OR cb.column_name_lower LIKE '%sector%'
                       OR cb.column_name_lower LIKE '%area%' THEN ', ResponseArea' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%radio%'
                       OR cb.column_name_lower LIKE '%channel%'
                       OR cb.column_name_lower LIKE '%talkgroup%' THEN ', RadioChannel' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%parent%'
                       OR cb.column_name_lower LIKE '%child%'
                       OR cb.column_name_lower LIKE '%related%'
                       OR cb.column_name_lower LIKE '%linked%'
                       OR cb.column_name_lower LIKE '%master%' THEN ', RelatedSysId/RelatedIncidentType' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%narrative%'
                       OR cb.column_name_lower LIKE '%note%'
                       OR cb.column_name_lower LIKE '%comment%'
                       OR cb.column_name_lower LIKE '%remark%'
                       OR cb.column_name_lower LIKE '%description%' THEN ', Note/AdditionalContext' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%unit%' THEN ', UnitName' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%personnel%'
                       OR cb.column_name_lower LIKE '%employee%'
                       OR cb.column_name_lower LIKE '%badge%'
                       OR cb.column_name_lower LIKE '%officer%'
                       OR cb.column_name_lower LIKE '%responder%' THEN ', PersonnelId' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%dispatch%' THEN ', DispatchedBy/DispatchedAt/DispatchQueueAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%enroute%'
                       OR cb.column_name_lower LIKE '%en_route%' THEN ', EnrouteAt' ELSE '' END ||
                CASE WHEN cb.column_name_lower LIKE '%arriv%' THEN ', ArrivedAt' ELSE '' END AS sollevia_field_hints_raw
            FROM columns_base cb
        ),
        column_hints AS (
            SELECT
                chr.object_id,
                chr.schema_name,
                chr.object_name,
                chr.full_name,
                chr.full_name_lower,
                chr.object_type,
                chr.column_id,
                chr.column_name,
                chr.column_name_lower,
                chr.data_type,
                LTRIM(chr.sollevia_field_hints_raw, ', ') AS sollevia_field_hints
            FROM column_hints_raw chr
        ),
        object_scores AS (
            SELECT
                c.object_id,
                c.schema_name,
                c.object_name,
                c.full_name,
                MAX(o.approx_rows) AS approx_rows,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%incident%' OR c.full_name_lower LIKE '%call%' OR c.full_name_lower LIKE '%event%' OR c.full_name_lower LIKE '%cfs%' THEN 8 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%incident%' OR c.column_name_lower LIKE '%call%' OR c.column_name_lower LIKE '%event%' OR c.column_name_lower LIKE '%cfs%' THEN 3 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%SysId%' OR c.sollevia_field_hints LIKE '%Number%' OR c.sollevia_field_hints LIKE '%IncidentDate%' OR c.sollevia_field_hints LIKE '%ClosedAt%' THEN 5 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%Location%' OR c.sollevia_field_hints LIKE '%Disposition%' OR c.sollevia_field_hints LIKE '%Agency%' OR c.sollevia_field_hints LIKE '%Caller%' THEN 4 ELSE 0 END) AS incident_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%narrative%' OR c.full_name_lower LIKE '%note%' OR c.full_name_lower LIKE '%comment%' OR c.full_name_lower LIKE '%remark%' THEN 10 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%narrative%' OR c.column_name_lower LIKE '%note%' OR c.column_name_lower LIKE '%comment%' OR c.column_name_lower LIKE '%remark%' THEN 6 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%Note%' THEN 5 ELSE 0 END) AS note_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%unit%' OR c.full_name_lower LIKE '%dispatch%' OR c.full_name_lower LIKE '%responder%' THEN 10 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%unit%' OR c.column_name_lower LIKE '%dispatch%' OR c.column_name_lower LIKE '%enroute%' OR c.column_name_lower LIKE '%arriv%' OR c.column_name_lower LIKE '%clear%' THEN 5 ELSE 0 END) +
                SUM(CASE
                    WHEN c.sollevia_field_hints LIKE '%UnitName%' OR c.sollevia_field_hints LIKE '%DispatchedAt%' OR c.sollevia_field_hints LIKE '%EnrouteAt%' OR c.sollevia_field_hints LIKE '%ArrivedAt%' OR c.sollevia_field_hints LIKE '%ClearedAt%' THEN 5 ELSE 0 END) AS responder_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%user%' OR c.full_name_lower LIKE '%personnel%' OR c.full_name_lower LIKE '%employee%' OR c.full_name_lower LIKE '%officer%' THEN 10 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower LIKE '%user%' OR c.column_name_lower LIKE '%personnel%' OR c.column_name_lower LIKE '%employee%' OR c.column_name_lower LIKE '%badge%' OR c.column_name_lower LIKE '%officer%' OR c.column_name_lower LIKE '%login%' THEN 5 ELSE 0 END) AS personnel_score,
                SUM(CASE
                    WHEN c.full_name_lower LIKE '%code%' OR c.full_name_lower LIKE '%lookup%' OR c.full_name_lower LIKE '%type%' OR c.full_name_lower LIKE '%disposition%' THEN 8 ELSE 0 END) +
                SUM(CASE
                    WHEN c.column_name_lower IN ('code', 'description', 'name', 'type')
                          OR c.column_name_lower LIKE '%code%'
                          OR c.column_name_lower LIKE '%description%'
                          OR c.column_name_lower LIKE '%lookup%'
                          OR c.column_name_lower LIKE '%name%' THEN 4 ELSE 0 END) AS lookup_score
            FROM column_hints c
            INNER JOIN objects o
                ON o.object_id = c.object_id
            GROUP BY
                c.object_id,
                c.schema_name,
                c.object_name,
                c.full_name
        ),
        ranked_sort_columns AS (
            SELECT
                c.object_id,
                c.column_name,
                c.data_type,
                ROW_NUMBER() OVER (
                    PARTITION BY c.object_id
                    ORDER BY
                        CASE
                            WHEN c.column_name_lower LIKE '%closed%' OR c.column_name_lower LIKE '%clear%' OR c.column_name_lower LIKE '%complete%' THEN 1
                            WHEN c.column_name_lower LIKE '%received%' OR c.column_name_lower LIKE '%created%' OR c.column_name_lower LIKE '%create%' OR c.column_name_lower LIKE '%opened%' THEN 2
                            WHEN c.column_name_lower LIKE '%dispatch%' OR c.column_name_lower LIKE '%entered%' THEN 3
                            WHEN c.data_type IN ('DATE', 'TIMESTAMP', 'TIMESTAMP WITH TIME ZONE', 'TIMESTAMP WITH LOCAL TIME ZONE') THEN 4
                            ELSE 5
                        END,
                        c.column_id
                ) AS sort_rank
            FROM column_hints c
            WHERE c.data_type IN ('DATE', 'TIMESTAMP', 'TIMESTAMP WITH TIME ZONE', 'TIMESTAMP WITH LOCAL TIME ZONE')
               OR (
                    c.data_type IN ('CHAR', 'NCHAR', 'VARCHAR2', 'NVARCHAR2')
                    AND (
                        c.column_name_lower LIKE '%date%'
                        OR c.column_name_lower LIKE '%time%'
                        OR c.column_name_lower LIKE '%closed%'
                        OR c.column_name_lower LIKE '%clear%'
                        OR c.column_name_lower LIKE '%created%'
                        OR c.column_name_lower LIKE '%opened%'
                        OR c.column_name_lower LIKE '%received%'
                        OR c.column_name_lower LIKE '%dispatch%'
                        OR c.column_name_lower LIKE '%entered%'
                    )
               )
        ),
        sort_columns AS (
            SELECT object_id, column_name, data_type
            FROM ranked_sort_columns
            WHERE sort_rank = 1
        ),
        incident_targets_raw AS (
            SELECT
                'incidents_or_calls' AS role_guess,
                os.object_id,
                os.schema_name,
                os.object_name,
                os.full_name,
                sc.column_name AS sort_column,
                sc.data_type AS sort_data_type,
                ROW_NUMBER() OVER (ORDER BY os.incident_score DESC, NVL(os.approx_rows, 0) DESC, os.full_name) AS pick_rank
            FROM object_scores os
            LEFT JOIN sort_columns sc
                ON sc.object_id = os.object_id
            WHERE os.incident_score > 0
        ),
        note_targets_raw AS (
            SELECT
                'notes_or_narratives' AS role_guess,
                os.object_id,
                os.schema_name,
                os.object_name,
                os.full_name,
                sc.column_name AS sort_column,
                sc.data_type AS sort_data_type,
                ROW_NUMBER() OVER (ORDER BY os.note_score DESC, NVL(os.approx_rows, 0) DESC, os.full_name) AS pick_rank
            FROM object_scores os
            LEFT JOIN sort_columns sc
                ON sc.object_id = os.object_id
            WHERE os.note_score > 0
        ),
        responder_targets_raw AS (
            SELECT
                'units_or_responders' AS role_guess,
                os.object_id,
                os.schema_name,
                os.object_name,
                os.full_name,
                sc.column_name AS sort_column,
                sc.data_type AS sort_data_type,
                ROW_NUMBER() OVER (ORDER BY os.responder_score DESC, NVL(os.approx_rows, 0) DESC, os.full_name) AS pick_rank
            FROM object_scores os
            LEFT JOIN sort_columns sc
                ON sc.object_id = os.object_id
            WHERE os.responder_score > 0
        ),
        personnel_targets_raw AS (
            SELECT
                'personnel_or_users' AS role_guess,
                os.object_id,
                os.schema_name,
                os.object_name,
                os.full_name,
                sc.column_name AS sort_column,
                sc.data_type AS sort_data_type,
                ROW_NUMBER() OVER (ORDER BY os.personnel_score DESC, NVL(os.approx_rows, 0) DESC, os.full_name) AS pick_rank
            FROM object_scores os
            LEFT JOIN sort_columns sc
                ON sc.object_id = os.object_id
            WHERE os.personnel_score > 0
        ),
        lookup_targets_raw AS (
            SELECT
                'lookup_or_codes' AS role_guess,
                os.object_id,
                os.schema_name,
                os.object_name,
                os.full_name,
                sc.column_name AS sort_column,
                sc.data_type AS sort_data_type,
                ROW_NUMBER() OVER (ORDER BY os.lookup_score DESC, NVL(os.approx_rows, 0) DESC, os.full_name) AS pick_rank
            FROM object_scores os
            LEFT JOIN sort_columns sc
                ON sc.object_id = os.object_id
            WHERE os.lookup_score > 0
              AND NVL(os.approx_rows, 0) <= 50000
        ),
        incident_targets AS (
            SELECT * FROM incident_targets_raw WHERE pick_rank <= 4
        ),
        note_targets AS (
            SELECT * FROM note_targets_raw WHERE pick_rank <= 3
        ),
        responder_targets AS (
            SELECT * FROM responder_targets_raw WHERE pick_rank <= 3
        ),
        personnel_targets AS (
            SELECT * FROM personnel_targets_raw WHERE pick_rank <= 3
        ),
        lookup_targets AS (
            SELECT * FROM lookup_targets_raw WHERE pick_rank <= 6
        ),
        combined_targets AS (
            SELECT * FROM incident_targets
            UNION ALL SELECT * FROM note_targets
            UNION ALL SELECT * FROM responder_targets
            UNION ALL SELECT * FROM personnel_targets
            UNION ALL SELECT * FROM lookup_targets
        ),
        deduped_targets AS (
            SELECT
                ct.*,
                CASE ct.role_guess
                    WHEN 'incidents_or_calls' THEN 1
                    WHEN 'notes_or_narratives' THEN 2
                    WHEN 'units_or_responders' THEN 3
                    WHEN 'personnel_or_users' THEN 4
                    WHEN 'lookup_or_codes' THEN 5
                    ELSE 6
                END AS role_order,
                ROW_NUMBER() OVER (
                    PARTITION BY ct.object_id
                    ORDER BY
                        CASE ct.role_guess
                            WHEN 'incidents_or_calls' THEN 1
                            WHEN 'notes_or_narratives' THEN 2
                            WHEN 'units_or_responders' THEN 3
                            WHEN 'personnel_or_users' THEN 4
                            WHEN 'lookup_or_codes' THEN 5
                            ELSE 6
                        END
                ) AS dedup_rank
            FROM combined_targets ct
        )
        SELECT
            ROW_NUMBER() OVER (ORDER BY role_order, full_name) AS sample_order,
            role_guess,
            object_id,
            schema_name,
            object_name,
            full_name,
            sort_column,
            sort_data_type
        FROM deduped_targets
        WHERE dedup_rank = 1
        ORDER BY sample_order;

    v_column_list CLOB;
    v_sql CLOB;
    v_cursor INTEGER;
    v_status INTEGER;
    v_refcursor SYS_REFCURSOR;
    v_error_cursor SYS_REFCURSOR;
    v_error_code NUMBER;
    v_error_message VARCHAR2(4000);

    FUNCTION quote_ident(p_name IN VARCHAR2) RETURN VARCHAR2 IS
    BEGIN
        RETURN '"' || REPLACE(p_name, '"', '""') || '"';
    END quote_ident;

    FUNCTION quote_literal(p_value IN VARCHAR2) RETURN VARCHAR2 IS
    BEGIN
        RETURN '''' || REPLACE(p_value, '''', '''''') || '''';
    END quote_literal;
BEGIN
    FOR target_rec IN target_cur LOOP
        SELECT XMLCAST(
                   XMLAGG(XMLELEMENT(e, column_expr || ', ') ORDER BY column_id) AS CLOB
               )
        INTO v_column_list
        FROM (
            SELECT
                cq.column_id,
                CASE
                    WHEN cq.data_type IN ('CLOB', 'NCLOB')
                        THEN 'DBMS_LOB.SUBSTR(t.' || cq.quoted_name || ', 4000, 1) AS ' || cq.quoted_name
                    WHEN cq.data_type = 'XMLTYPE'
                        THEN 'DBMS_LOB.SUBSTR(XMLSERIALIZE(CONTENT t.' || cq.quoted_name || ' AS CLOB), 4000, 1) AS ' || cq.quoted_name
                    ELSE 't.' || cq.quoted_name || ' AS ' || cq.quoted_name
                END AS column_expr
            FROM (
                SELECT
                    c.column_id,
                    c.data_type,
                    '"' || REPLACE(c.column_name, '"', '""') || '"' AS quoted_name
                FROM all_tab_cols c
                WHERE c.owner = target_rec.schema_name
                  AND c.table_name = target_rec.object_name
                  AND c.hidden_column = 'NO'
                  AND c.data_type NOT IN ('BLOB', 'RAW', 'LONG RAW', 'BFILE')
            ) cq
        );

        IF v_column_list IS NOT NULL AND DBMS_LOB.GETLENGTH(v_column_list) >= 2 THEN
            DBMS_LOB.TRIM(v_column_list, DBMS_LOB.GETLENGTH(v_column_list) - 2);
        END IF;

        IF v_column_list IS NOT NULL THEN
            v_sql :=
                'SELECT * FROM (' ||
                'SELECT ' ||
                    quote_literal('sample_rows') || ' AS "SolleViaResultSet", ' ||
                    TO_CHAR(target_rec.sample_order) || ' AS "SolleViaSampleOrder", ' ||
                    quote_literal(target_rec.role_guess) || ' AS "SolleViaRoleGuess", ' ||
                    quote_literal(target_rec.full_name) || ' AS "SolleViaSourceObject", ' ||
                    v_column_list ||
                ' FROM ' || quote_ident(target_rec.schema_name) || '.' || quote_ident(target_rec.object_name) || ' t' ||
                CASE
                    WHEN target_rec.sort_column IS NOT NULL THEN
                        ' ORDER BY t.' || quote_ident(target_rec.sort_column) || ' DESC'
                    ELSE
                        ''
                END ||
                ') WHERE ROWNUM <= ' || TO_CHAR(c_sample_rows);

            BEGIN
                v_cursor := NULL;
                v_cursor := DBMS_SQL.OPEN_CURSOR;
                DBMS_SQL.PARSE(v_cursor, v_sql, DBMS_SQL.NATIVE);
                v_status := DBMS_SQL.EXECUTE(v_cursor);
                v_refcursor := DBMS_SQL.TO_REFCURSOR(v_cursor);
                DBMS_SQL.RETURN_RESULT(v_refcursor);
            EXCEPTION
                WHEN OTHERS THEN
                    v_error_code := SQLCODE;
                    v_error_message := SUBSTR(SQLERRM, 1, 4000);

                    IF v_cursor IS NOT NULL AND DBMS_SQL.IS_OPEN(v_cursor) THEN
                        DBMS_SQL.CLOSE_CURSOR(v_cursor);
                    END IF;

                    OPEN v_error_cursor FOR
                        SELECT
                            'sample_error' AS SolleViaResultSet,
                            target_rec.sample_order AS SolleViaSampleOrder,
                            target_rec.role_guess AS SolleViaRoleGuess,
                            target_rec.full_name AS SolleViaSourceObject,
                            v_error_code AS ErrorNumber,
                            v_error_message AS ErrorMessage
                        FROM dual;

                    DBMS_SQL.RETURN_RESULT(v_error_cursor);
            END;
        END IF;
    END LOOP;
END;
""";
}
