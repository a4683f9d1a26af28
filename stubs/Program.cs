using System;

namespace Stubs
{
    /// <summary>
    /// Runs a stand-in: "sql PORT GRANTS_FILE" serves the SQL Server stand-in until stopped;
    /// "signin SITE USER_ID" writes a session for the user and prints its cookie value.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args[0] == "sql")
                new SqlServer(int.Parse(args[1]), args[2]).Run();
            else
                Console.WriteLine(SignIn.Cookie(args[1], args[2], out _));
        }
    }
}
