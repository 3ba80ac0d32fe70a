/*
 * Run invokes the assigned Action delegate on this instance, which records the outcome in Message
 * and Passed; a null Action throws.
 */
using System;
using Garvanex.Infrastructure.Setup;


namespace Install.Tests
{
    public class Test : ITest
    {
        public string Title {get; set; }
        public string Message { get; set; }
        public bool Passed { get; set; }

        public void Run()
        {
            Action(this);
        }

        public Action<Test> Action { get; set; }
    }
}
