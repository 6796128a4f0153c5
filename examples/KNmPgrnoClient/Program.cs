// Does the COM client's part: dotnet run --project examples/KNmPgrnoClient -- HOST PORT USER PASSWORD "SQL"
using System;

/// <summary>
/// Connects, logs in, then prints the server date and the result of one SQL statement.
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        // The using block disposes the server object on every exit, including the early return
        // after a refused login.
        using (KNmPgrnoBD.KNmPgrno server = new KNmPgrnoBD.KNmPgrno())
        {
            server.Set_Appserver(args[0], args[1]);

            object dataOut;
            string error;
            // Credentials go as a two-element object array; any nonzero result means refused, and
            // nothing else is called.
            int result = server.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error);
            Console.WriteLine("ProgramLogin: " + result + " " + Show(dataOut) + " " + error);
            if (result != 0)
                return;

            Console.WriteLine("BuscarFechaServidor: " + server.BuscarFechaServidor());
            result = server.EjecutarSQL(new object[] { args[4] }, out dataOut, out error);
            Console.WriteLine("EjecutarSQL: " + result + " " + Show(dataOut) + " " + error);
        }
    }

    static string Show(object value)
    {
        // Arrays print as a bracketed comma list; any other value goes through Convert.ToString,
        // which gives an empty string for null.
        object[] array = value as object[];
        return array == null ? Convert.ToString(value) : "[" + string.Join(", ", array) + "]";
    }
}
