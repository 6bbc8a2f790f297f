using System;
using System.IO;

namespace BeltaNex.Example
{
    // Does a COM client's part: creates MeldeTor through IBeltaNex, hands it the text of the two XML files and prints its answer.
    class Program
    {
        static int Main(string[] args)
        {
            // Anything but exactly three arguments with create or enable first gives usage and
            // exit code 2; the verb match is case-sensitive.
            if (args.Length != 3 || (args[0] != "create" && args[0] != "enable"))
            {
                Console.Error.WriteLine("usage: Example.exe create|enable <server-credential.xml> <user-details.xml>");
                return 2;
            }
            IBeltaNex beltaNex = new MeldeTor();
            string strServerCredential = File.ReadAllText(args[1]);
            string strUserDetails = File.ReadAllText(args[2]);
            if (args[0] == "create")
            {
                Console.WriteLine(beltaNex.CreateMailbox(strServerCredential, strUserDetails));
            }
            else
            {
                Console.WriteLine(beltaNex.EnableADMailbox(strServerCredential, strUserDetails));
            }
            // Zero means only that an answer was printed; failures per user come back inside that
            // answer.
            return 0;
        }
    }
}
