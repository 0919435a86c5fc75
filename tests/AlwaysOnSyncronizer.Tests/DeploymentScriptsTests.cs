/*
 * Parses every .sql file in the built program's DeploymentScripts folder with the ScriptDom T-SQL
 * parser. Each must parse without errors and hold one batch with one statement that creates a
 * procedure or table whose name matches the file. Each name in Objects must have a file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace AlwaysOnSyncronizer.Tests
{
    public class DeploymentScriptsTests
    {
        static readonly string[] Objects =
        {
            "get_logins", "script_login", "get_permissions", "get_jobs", "get_jobs_to_delete", "get_linked_servers",
            "get_configurations", "get_operators",
            "insert_server_principals_snapshot", "insert_permissions_snapshot", "insert_jobs_snapshot",
            "insert_linked_servers_snapshot", "insert_configurations_snapshot", "insert_operators_snapshot",
            "server_principals_snapshot", "permissions_snapshot", "jobs_snapshot",
            "linked_servers_snapshot", "configurations_snapshot", "operators_snapshot",
        };

        [Fact]
        public void Each_file_is_one_batch_that_creates_the_object_it_is_named_after()
        {
            string[] files = Directory.GetFiles(Path.Combine(ProgramRun.ProgramFolder, "DeploymentScripts"), "*.sql");

            foreach (string file in files)
            {
                IList<ParseError> errors;
                // The false argument starts parsing with QUOTED_IDENTIFIER off, so double-quoted
                // text is read as strings, not identifiers.
                TSqlScript script = (TSqlScript)new TSql160Parser(false).Parse(new StringReader(File.ReadAllText(file)), out errors);
                Assert.True(errors.Count == 0, file + ": " + string.Join("; ", errors.Select(e => e.Line + ": " + e.Message)));

                TSqlStatement statement = Assert.Single(Assert.Single(script.Batches).Statements);
                // A statement that is neither CREATE PROCEDURE nor CREATE TABLE fails the test
                // through the cast's InvalidCastException; only the base name is compared, so the
                // schema is not checked.
                SchemaObjectName name = statement is CreateProcedureStatement procedure
                    ? procedure.ProcedureReference.Name
                    : ((CreateTableStatement)statement).SchemaObjectName;
                Assert.Equal(Path.GetFileNameWithoutExtension(file), name.BaseIdentifier.Value);
            }

            // Files whose names are not in Objects still pass; each listed name without a file
            // fails.
            Assert.Empty(Objects.Except(files.Select(Path.GetFileNameWithoutExtension)));
        }
    }
}
