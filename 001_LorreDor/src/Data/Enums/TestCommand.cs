/*
 * Defines a fixed set of named test commands, each a TestCommand carrying a string Key; callers
 * get one through a static property and read its Key.
 */
using System;
using System.Collections.Generic;

namespace LorreDor.Data.Enums
{
    public class TestCommand
    {
        /// <summary>
        /// Holds one DropDatabase instance, created when the class is first initialized; only that
        /// command is listed here.
        /// </summary>
        private static List<TestCommand> All = new List<TestCommand>
        {
            DropDatabase
        };

        /// <summary>
        /// Private, so instances come only from the static properties below.
        /// </summary>
        private TestCommand(string key)
        {
            Key = key;
        }

        public String Key { get; set; }

        /// <summary>
        /// Each property read builds a new object, so two reads of DropDatabase are different
        /// references; compare Key rather than using ==.
        /// </summary>
        public static TestCommand DropDatabase => new TestCommand("DropDatabase");

        public static TestCommand InsertDemoData => new TestCommand("InsertDemoData");

        public static TestCommand Login => new TestCommand("Login");

        public static TestCommand SettingYes => new TestCommand("SettingYes");

        public static TestCommand SettingNo => new TestCommand("SettingNo");

        public static TestCommand SettingAsk => new TestCommand("SettingAsk");

        public static TestCommand InitializeTestReader => new TestCommand("InitializeTestReader");
        
        public static TestCommand ConnectReader => new TestCommand("ConnectReader");

        public static TestCommand EnableReader => new TestCommand("EnableReader");

        public static TestCommand DisableReader => new TestCommand("DisableReader");

    }
    
}
