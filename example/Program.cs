/*
 * Command-line demo over a disk queue named by the second argument: "push" stores each remaining
 * argument as a UTF-8 string and prints whether it was accepted, and "pull" prints up to COUNT
 * stored items. Library info and error messages are echoed to the console.
 */
using System.Text;

namespace DiskQueue.Example
{
    /// <summary>
    /// dotnet run --project example -- push NAME ITEM...
    /// dotnet run --project example -- pull NAME COUNT
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Three arguments is the minimum for both forms: push with one item, or pull with its
            // count.
            if (args.Length < 3 || (args[0] != "push" && args[0] != "pull"))
            {
                Console.WriteLine("usage: push NAME ITEM... | pull NAME COUNT");
                return 1;
            }
            Log.OnInfo += msg => Console.WriteLine("info: " + msg);
            Log.OnError += msg => Console.WriteLine("error: " + msg);

            var queue = new DiskQueue<string>(args[1]);
            // The converters must be registered before any Push or Pull, since Push returns false
            // without a serialiser.
            queue.RegistObjType(item => Encoding.UTF8.GetBytes(item), byts => Encoding.UTF8.GetString(byts));

            if (args[0] == "push")
            {
                foreach (var item in args.Skip(2))
                {
                    Console.WriteLine($"push {item}: {queue.Push(item)}");
                }
            }
            else
            {
                foreach (var item in queue.Pull(int.Parse(args[2])))
                {
                    Console.WriteLine(item);
                }
            }
            return 0;
        }
    }
}
