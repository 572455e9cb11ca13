// Stand-in for the installed application "QA Tester Global", which is not part of this project.
// The setup embeds its build output as payload.zip; when launched it only says where it runs.
using System;
using System.IO;

namespace QATesterGlobal {
    public static class Program {
        public static void Main() {
            Console.WriteLine("QA Tester Global stand-in started in " + Directory.GetCurrentDirectory());
        }
    }
}
