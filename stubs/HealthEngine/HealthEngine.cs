// Stand-in for the Windows Server Solutions health engine, a host program that is not here. It
// holds the engine types the health definitions use, and does the engine's part: it loads one
// definition class by name from an assembly, runs it, and prints the outcome and the message.
using System;
using System.Reflection;

namespace Microsoft.WindowsServerSolutions.NetworkHealth.Engine
{
    /// <summary>What the engine hands to a definition when it runs it.</summary>
    public interface IActionContext
    {
    }

    /// <summary>A health definition that answers with a value of type T and a message.</summary>
    public interface IBinaryAction<T>
    {
        ActionResult<T> Run(IActionContext context);
    }

    public class ActionResult<T>
    {
        public ActionResult(T result, string message)
        {
            Result = result;
            Message = message;
        }

        public T Result { get; private set; }
        public string Message { get; private set; }
    }

    class ActionContext : IActionContext
    {
    }

    static class Program
    {
        /// <summary>
        /// Usage: HealthEngine.exe ASSEMBLY CLASS. Prints the outcome and the message; exits 0 when
        /// the check passes, 1 when it fails, 2 when it cannot be run.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: HealthEngine.exe ASSEMBLY DEFINITION-CLASS");
                return 2;
            }
            Type type = Assembly.LoadFrom(args[0]).GetType(args[1], true);
            IBinaryAction<bool> action = (IBinaryAction<bool>)Activator.CreateInstance(type, true);
            ActionResult<bool> result = action.Run(new ActionContext());
            Console.WriteLine(result.Result + ": " + result.Message);
            return result.Result ? 0 : 1;
        }
    }
}
