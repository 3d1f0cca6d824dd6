/*
 * Main takes exactly one argument, and both "migrate" and "check" run the same path: if any user
 * in LocalDatabase.db in the application folder lacks UserName, it migrates the database, then the
 * token cache. A failure at either step restores what has already changed, and success deletes the
 * backups. The order matters because each helper keeps its backup or old-file path in static state
 * that the revert and delete calls read later.
 */
using System;

namespace ExchangeOnlineUtilityMigration
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Incorrect arguments provided.");
                // Exits here, so args[0] below is only read when exactly one argument is given.
                Environment.Exit(1);
            }

            string action = args[0].ToLowerInvariant();

            switch (action)
            {
                case "migrate":
                    Console.WriteLine("Version-up detected. Performing migration...");
                    // False when the file is missing, already migrated or unreadable, so Main just
                    // returns.
                    if (CheckIfMigrateRequired())
                    {
                        Migrate();
                    }
                    break;
                case "check":
                    Console.WriteLine("Checking if migration is needed fresh install.");
                    if (CheckIfMigrateRequired())
                    {
                        Migrate();
                    }
                    break;
                default:
                    Console.WriteLine($"Unknown command: {action}");
                    Environment.Exit(1);
                    break;
            }
        }

        public static bool CheckIfMigrateRequired()
        {
            return DBMigrationHelper.CheckDBForVersion_1_2(AppContext.BaseDirectory + "LocalDatabase.db");
        }

        public static void Migrate()
        {
            // Backup, to revert changes, if DB migration fails
            string dbPath = AppContext.BaseDirectory + "LocalDatabase.db";

            // 1. Migrate DB from version v1.0/1.1 to v1.2; abort if failed
            if (!DBMigrationHelper.MigrateUserSchema(dbPath))
            {
                Console.WriteLine("LocalDatabase.db file migration failed. Please check error above and fix the issue and try again...");
                // If MigrateUserSchema returned before copying the backup, the backup path is
                // still empty and this only logs the CRITICAL message.
                RevertDB(dbPath);
                Console.WriteLine("Press Enter to exit...");
                Console.ReadLine();
                Environment.Exit(1);
            }

            // 2. Migrate token cache file from version v1.0/1.1 to v1.2; abort if failed
            if (!TokenMigrationHelper.TryMigrateToken())
            {
                Console.WriteLine("Token file migration failed! Please check error above and fix the issue and try again...");
                // The database was already migrated, so it is restored and any version 1.2 token
                // file is removed.
                RevertDB(dbPath);
                RevertTokenCache();
                Console.WriteLine("Press Enter to exit...");
                Console.ReadLine();
                Environment.Exit(1);
            }

            // 3. Delete backup files for DB and Token cache file once the migration is done successfully
            DeleteBackupFiles();
            // The success path ends the process here, not at the switch's break.
            Environment.Exit(0);
        }

        public static void RevertDB(string dbPath)
        {
            DBMigrationHelper.RevertToVersion1_0(dbPath);
        }

        public static void RevertTokenCache()
        {
            TokenMigrationHelper.RevertToVersion1_0();
        }

        public static void DeleteBackupFiles()
        {
            // The old token cache is deleted even when TryMigrateToken returned true because a 1.2
            // cache already existed.
            TokenMigrationHelper.DeleteOldTokenCache();
            DBMigrationHelper.DeleteBackupFile();
        }
    }
}
