using System;
using System.Linq;
using LiteDB;

namespace ExchangeOnlineUtilityMigration
{
    /// <summary>
    /// Provides methods to manage user collection migration in the local database.
    /// </summary>
    public static class DBMigrationHelper
    {
        /// <summary>
        /// File path of the backup file.
        /// </summary>
        static string backupFilePath = string.Empty;

        /// <summary>
        /// Checks if the 'User' collection in the database still uses the old schema via checking for the absence of 'UserName' field in the collection.
        /// </summary>
        /// <param name="dbPath">Path of the database file (LocalDatabase.db)</param>
        /// <returns>Returns <c>true</c> if any document in the 'User' collection lacks 'UserName'; otherwise, <c>false</c></returns>
        public static bool CheckDBForVersion_1_2(string dbPath)
        {
            bool oldSchemaFound = false;

            if (!System.IO.File.Exists(dbPath))
            {
                return false;
            }

            try
            {
                using (var db = new LiteDatabase($"Filename={dbPath}; Connection=Shared;"))
                {
                    var collection = db.GetCollection("User");
                    var users = collection.FindAll();

                    foreach (var user in users)
                    {
                        if (!user.AsDocument.ContainsKey("UserName"))
                        {
                            oldSchemaFound = true;
                            break;
                        }
                    }
                }

                return oldSchemaFound;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR: Issue encountered when checking database version: { ex.Message }");
                return false;
            }
        }

        /// <summary>
        /// Migrates the 'User' collection schema from the old schema to new schema for 1.2.
        /// </summary>
        /// <param name="dbPath">Path of the database file (LocalDatabase.db)</param>
        /// <returns>Returns <c>true</c> if the migration was successful or is not needed; otherwise, <c>false</c></returns>
        public static bool MigrateUserSchema(string dbPath)
        {
            if (!System.IO.File.Exists(dbPath))
            {
                Console.WriteLine("ERROR: LocalDatabase.db was not found in the previous installation directory.");
                return false;
            }
            
            // Backup to recover if there is failure in the migration
            backupFilePath = System.IO.Path.ChangeExtension(dbPath, ".bk");
            System.IO.File.Copy(dbPath, backupFilePath, overwrite: true);

            try
            {
                using (var db = new LiteDatabase($"Filename={dbPath}; Connection=shared"))
                {
                    var oldCollection = db.GetCollection("User");
                    var existingUsers = oldCollection.FindAll().ToList();

                    // Check if collection still has documents in the old schema
                    bool migrationRequired = false;
                    foreach (var user in existingUsers)
                    {
                        if (!user.AsDocument.ContainsKey("UserName"))
                        {
                            migrationRequired = true;
                            break;
                        }
                    }
                    // if no users, most likely fresh install or,
                    // if all have UserName, already migrated; in either way no more processing required
                    if (!migrationRequired)
                    {
                        Console.WriteLine("LocalDatabase.db is compatible with version 1.2. No migration is required.");
                        return true;
                    }

                    var migratedCollection = db.GetCollection("User_v2");
                    migratedCollection.DeleteAll(); // cleanup previous run

                    // Save the data with new schema in new collection
                    foreach (var oldUser in existingUsers)
                    {
                        var newUser = new BsonDocument
                        {
                            ["_id"] = oldUser["_id"],
                            ["EmailAddress"] = oldUser["EmailAddress"],
                            ["UserName"] = oldUser["EmailAddress"] // previous email address is added to new schema's UserName field
                        };

                        // Retaining previous data for FirstName, LastName and PINHash
                        newUser["FirstName"] = oldUser.TryGetValue("FirstName", out var fn) ? fn : BsonValue.Null;
                        newUser["LastName"] = oldUser.TryGetValue("LastName", out var ln) ? ln : BsonValue.Null;
                        newUser["PINHash"] = oldUser.TryGetValue("PINHash", out var pin) ? pin : BsonValue.Null;

                        migratedCollection.Insert(newUser);
                    }

                    // Cleanup
                    db.DropCollection("User");
                    db.RenameCollection("User_v2", "User");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR: error occurred during version-up file migration process. [{ ex.Message }]");
                return false;
            }

        }

        /// <summary>
        /// Reverts the database file to the previous version in case of any failure to migrate to version 1.2.
        /// </summary>
        /// <param name="dbPath">Path where LocalDatabase.db file for version 1.0/1.1 is supposed to be located</param>
        public static void RevertToVersion1_0(string dbPath)
        {
            if (System.IO.File.Exists(backupFilePath))
            {
                try
                {
                    System.IO.File.Copy(backupFilePath, dbPath, overwrite: true);
                    // Remove the backup file after the restoration is complete
                    System.IO.File.Delete(backupFilePath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"ERROR: error occurred during reverting of backup LocalDatabase.db. [{ ex.Message }]");
                }
            }
            else 
            {
                Console.WriteLine("CRITICAL: error occurred as back-up LocalDatabase.db can not be found.");
            }
        }

        /// <summary>
        /// Deletes the backup database file in case of successful migration.
        /// </summary>
        public static void DeleteBackupFile()
        {
            try
            {
                System.IO.File.Delete(backupFilePath);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR: Failed to delete backup LocalDatabase.db. [{ ex.Message }]");
            }
        }
    }
}
