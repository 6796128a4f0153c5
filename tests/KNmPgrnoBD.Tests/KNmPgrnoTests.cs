using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmPgrnoWCF;
using Xunit;

// Mono's configuration reading is not thread-safe, so hosts and channels are not opened in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KNmPgrnoBD.Tests
{
    /// <summary>Hosts the stand-in server on its own port for each test, and connects as the COM client does.</summary>
    public abstract class ServerTests : IDisposable
    {
        /// <summary>
        /// Not readonly because Restart replaces it.
        /// </summary>
        ServiceHost host;
        protected readonly KNmPgrno server = new KNmPgrno();
        /// <summary>
        /// Kept so Restart reopens on the same address the KNmPgrno was given.
        /// </summary>
        readonly int port;

        /// <summary>
        /// Each subclass passes its own fixed port: 18091 for JobTests, 18092 for ErrorTests.
        /// </summary>
        protected ServerTests(int port)
        {
            this.port = port;
            host = KNmPgrnoWCFStub.Start(port);
            server.Set_Appserver("localhost", port.ToString());
        }

        /// <summary>
        /// The stub answers 0 with [user] in dataOut, or 1 with an error text when user or password
        /// is null or empty.
        /// </summary>
        protected int Login(string user, string password, out object dataOut, out string error)
        {
            return server.ProgramLogin(new object[] { user, password }, out dataOut, out error);
        }

        /// <summary>
        /// Asserts success so a test that needs a session fails here rather than at its first
        /// server call.
        /// </summary>
        protected void Login()
        {
            object dataOut;
            string error;
            Assert.Equal(0, Login("ana", "secreto", out dataOut, out error));
        }

        protected void Restart()
        {
            // A new host gives new per-session stub instances whose user is null, so the next call
            // finds the session no longer logged in.
            host.Abort();
            host = KNmPgrnoWCFStub.Start(port);
        }

        public void Dispose()
        {
            // The client is disposed before the host it talks to is aborted.
            server.Dispose();
            host.Abort();
        }
    }

    public class JobTests : ServerTests
    {
        public JobTests() : base(18091) { }

        [Fact]
        public void LoginIsAcceptedOrRefused()
        {
            object dataOut;
            string error;
            // An empty password is refused just as a missing one is.
            Assert.Equal(1, Login("ana", "", out dataOut, out error));
            Assert.Equal("User and password are required", error);

            Assert.Equal(0, Login("ana", "secreto", out dataOut, out error));
            Assert.Equal(new object[] { "ana" }, (object[])dataOut);
        }

        [Fact]
        public void BuscarFechaServidorGivesTheServerDate()
        {
            Login();
            // The host runs in this process on the same clock, so one minute covers call latency.
            Assert.True((DateTime.Now - server.BuscarFechaServidor()).Duration() < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void GenericSendsArraysAndDBNull()
        {
            Login();
            object dataOut;
            Assert.Equal(2, server.Generic(new object[] { "a", 7 }, out dataOut));
            Assert.Equal(new object[] { "a", 7 }, (object[])dataOut);

            // The stub echoes pDataIN and returns its length, so 1 and [""] show that DBNull.Value
            // reaches the server as a one-element array holding an empty string.
            Assert.Equal(1, server.Generic(DBNull.Value, out dataOut));
            Assert.Equal(new object[] { "" }, (object[])dataOut);
        }

        [Fact]
        public void EjecutarSQLRunsForTheLoggedUserAndCompany()
        {
            Login();
            // The company is stored per session and returned by EjecutarSQL as the third element
            // after the statement and the user.
            server.AsignaEmpresa(new object[] { "EMP01" });
            object dataOut;
            string error;
            Assert.Equal(0, server.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
            Assert.Equal(new object[] { "SELECT 1", "ana", "EMP01" }, (object[])dataOut);
        }

        [Fact]
        public void ProgramMembersForwardTheirArguments()
        {
            Login();
            object dataOut;
            // The stub appends a space and pStParams to each code: "P1" gives "P1 -x".
            server.BuscarPathProgramaArreglo(new object[] { "P1", "P2" }, "-x", "U", "ana", out dataOut);
            Assert.Equal(new object[] { "P1 -x", "P2 -x" }, (object[])dataOut);

            Assert.Equal(3, server.GenerarRMT(new object[] { 1, 2, 3 }));

            server.ActualizarSalidas("PROG7");
            // Salidas is static and shared by all tests, so only membership is checked.
            Assert.Contains("PROG7", KNmPgrnoWCFStub.Salidas);
        }

        [Fact]
        public void MidasMembersForwardToTheProvider()
        {
            Login();
            int errorCount, recsOut;
            object ownerData = null, parameters = DBNull.Value;
            // The stub returns null, so the expected DBNull.Value shows a null result comes back
            // as DBNull.Value.
            Assert.Equal(DBNull.Value, server.AS_ApplyUpdates("jobs", "row1", 0, out errorCount, ref ownerData));
            server.AS_ApplyUpdates("jobs", "row2", 0, out errorCount, ref ownerData);

            // A count of -1 takes all rows, which come back joined by commas in the order they
            // were applied.
            object rows = server.AS_GetRecords("jobs", -1, out recsOut, 0, null, ref parameters, ref ownerData);
            Assert.Equal("row1,row2", rows);
            Assert.Equal(2, recsOut);

            // Provider names from other tests may be present too, so the list is split and
            // searched.
            Assert.Contains("jobs", ((string)server.AS_GetProviderNames()).Split(','));
            // For a known provider the stub answers with its row count, here 2.
            Assert.Equal(2, server.AS_GetParams("jobs", ref ownerData));
            Assert.Equal("row9", server.AS_RowRequest("jobs", "row9", 0, ref ownerData));
            // The stub answers with the length of Data.
            Assert.Equal(2, server.AS_DataRequest("jobs", new object[] { 1, 2 }));

            server.AS_Execute("jobs", "UPDATE x", ref parameters, ref ownerData);
            // The stub writes CommandText into the ref OwnerData, and the changed value reaches
            // the caller.
            Assert.Equal("UPDATE x", ownerData);
        }

        [Fact]
        public void CallAfterDisposeIsACOMError()
        {
            Login();
            server.Dispose();
            // After Dispose every call is expected to throw COMException.
            Assert.Throws<COMException>(() => server.BuscarFechaServidor());
        }
    }

    public class ErrorTests : ServerTests
    {
        public ErrorTests() : base(18092) { }

        [Fact]
        public void ServerFaultBecomesCOMErrorWithItsText()
        {
            // Without a login the stub raises a fault whose text must survive into the
            // COMException message.
            COMException error = Assert.Throws<COMException>(() => server.BuscarFechaServidor());
            Assert.Contains("Session is not logged in", error.Message);
        }

        [Fact]
        public void NonArrayArgumentIsACOMErrorNamingTheCast()
        {
            Login();
            // A string where an array is expected fails, and the message names the cast exception.
            COMException error = Assert.Throws<COMException>(() => server.GenerarRMT("P1"));
            Assert.Contains("InvalidCastException", error.Message);
        }

        [Fact]
        public void LostConnectionReconnectsAndLogsInAgainWhereTheMemberDoes()
        {
            Login();
            int errorCount, recsOut;
            object ownerData = null, parameters = DBNull.Value;
            server.AS_ApplyUpdates("errors", "row1", 0, out errorCount, ref ownerData);

            // After this restart the server session has no user, yet the call succeeds and returns
            // "ana", so EjecutarSQL reconnects and logs in again with the earlier credentials.
            Restart();
            object dataOut;
            string error;
            Assert.Equal(0, server.EjecutarSQL(new object[] { "SELECT 2" }, out dataOut, out error));
            Assert.Equal("ana", ((object[])dataOut)[1]);

            Restart();
            // The row applied before the restarts is still there because the stub keeps Rows in a
            // static field.
            object rows = server.AS_GetRecords("errors", -1, out recsOut, 0, "", ref parameters, ref ownerData);
            Assert.Equal("row1", rows);

            Restart();
            // Generic is expected not to reconnect, so the call on the dropped session fails with
            // the asserted message.
            COMException lost = Assert.Throws<COMException>(() => server.Generic(new object[] { 1 }, out dataOut));
            Assert.Contains("El tiempo de inactividad ha sido superado", lost.Message);
        }

        [Fact]
        public void ApplyUpdatesTimeoutIsNotSentAgain()
        {
            Login();
            int errorCount;
            object ownerData = null;
            ((IContextChannel)typeof(KNmPgrno).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(server)).OperationTimeout = TimeSpan.FromMilliseconds(500);
            // The server applies the delta only after the client has timed out.
            object rows = typeof(KNmPgrnoWCFStub).GetField("Rows", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The stub's AS_ApplyUpdates locks this same static Rows object, so holding the lock
            // blocks the server until the client's 500 ms operation timeout has expired.
            lock (rows)
            {
                COMException timeout = Assert.Throws<COMException>(() => server.AS_ApplyUpdates("timeout", "row1", 0, out errorCount, ref ownerData));
                Assert.Contains("TimeoutException", timeout.Message);
            }
            // Once the lock is released the blocked call adds its delta; a count of 1 shows
            // KNmPgrno did not send the update again after the timeout.
            Assert.Equal(1, server.AS_GetParams("timeout", ref ownerData));
        }
    }
}
