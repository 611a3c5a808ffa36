using System;
using System.Text;
namespace HRCompiler
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            int exit = 1;
            using (CodeCompiler compiler = new CodeCompiler(args[0], args[1]))
            {
                if (compiler.Compile())
                    exit = 0;
            }
            // Runs after the compiler is disposed; the exit code is 0 when Compile returned true,
            // otherwise 1.
            Environment.Exit(exit);
        }
    }
}
