/*
 * Stores users and their measurements in a local SQLite file through sqlite-net's async
 * connection, and flattens them into rows for export. The constructor blocks until both tables
 * exist, so the other methods can assume them. Users are inserted or updated depending on whether
 * their ID is 0. Measurements link to users only through userID, which DeleteUserAsync and
 * GetCSVDataAsync use to remove or name them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using System.Threading.Tasks;
using PCLStorage;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace Nautilus
{
    /// <summary>
    /// Flat export row holding one measurement's values plus its user's name, which may be null.
    /// </summary>
    public class CSVData
    {
        public CSVData(string user, DateTime timestamp, int sbp, int dbp, int hr)
        {
            this.username = user;
            this.timestamp = timestamp;
            this.sbp = sbp;
            this.dbp = dbp;
            this.hr = hr;
        }

        public DateTime timestamp { get; set; }
        public int sbp { get; set; }
        public int dbp { get; set; }
        public int hr { get; set; }
        public string username { get; set; }
    }

    public class UserDatabase
    {
        readonly SQLiteAsyncConnection database;

        public UserDatabase(string dbPath)
        {
            database = new SQLiteAsyncConnection(dbPath);
            // Wait blocks the constructor until each table exists.
            database.CreateTableAsync<User>().Wait();
            database.CreateTableAsync<Measurement>().Wait();
        }

        // DATABASE METHODS

        // User Methods

        // Returns a list of all entries
        public Task<List<User>> GetUsersAsync()
        {
            return database.Table<User>().ToListAsync();
        }

        // Returns the first entry containing the ID
        public Task<User> GetUserAsync(int ID)
        {
            // Resolves to null when no user has this ID.
            return database.Table<User>()
                .Where(i => i.ID == ID)
                .FirstOrDefaultAsync();
        }

        public Task<User> GetUserByNameAsync(string name)
        {
            // Exact name match; if several users share a name the first returned row wins, and
            // null comes back when none matches.
            return database.Table<User>()
                .Where(i => i.username == name)
                .FirstOrDefaultAsync();
        }

        // Saves the user to the table
        public Task<int> SaveUserAsync(User user)
        {
            // ID 0 is taken as not yet stored, so the user is inserted; any other ID updates the
            // existing row.
            if (user.ID != 0)
            {
                return database.UpdateAsync(user);
            }
            else
            {
                return database.InsertAsync(user);
            }
        }
        
        // Deletes the user from the table
        public Task<int> DeleteUserAsync(User user)
        {
            // The measurement delete is started but not awaited, so the returned task reflects
            // only the user row.
            DeleteMeasurementsAsync(user);
            return database.DeleteAsync(user);
        }

        // Measurement Methods
        public Task<int> SaveMeasurementAsync(Measurement measurement)
        {
            return database.InsertAsync(measurement);
        }

        public void DropMeasurements()
        {
            // Removes the whole Measurement table for all users and blocks until that is done.
            database.DropTableAsync<Measurement>().Wait();
        }

        public Task<List<Measurement>> GetMeasurementsAsync(int ID)
        {
            return database.Table<Measurement>()
                .Where(i => i.userID == ID)
                .ToListAsync();
        }

        public Task<List<Measurement>> GetMeasurementsAsync()
        {
            return database.Table<Measurement>()
                .ToListAsync();
        }

        /// <summary>
        /// Returns void, so callers cannot await it; the parameterised query deletes every
        /// measurement carrying the user's ID.
        /// </summary>
        public async void DeleteMeasurementsAsync(User user)
        {
            await database.ExecuteAsync("DELETE FROM Measurement WHERE userID = ?", user.ID);
        }

        /// <summary>
        /// Loads all measurements once, then looks up each one's user separately, keeping the
        /// table's measurement order.
        /// </summary>
        public async Task<List<CSVData>> GetCSVDataAsync()
        {
            var result = new List<CSVData>();
            var measurements = await GetMeasurementsAsync();

            foreach (var measurement in measurements)
            {
                // One query per measurement. A measurement whose user no longer exists is exported
                // without a name.
                var user = await GetUserAsync(measurement.userID);
                result.Add(new CSVData(user?.username, measurement.datetime, measurement.sbp, measurement.dbp, measurement.hr));
            }
            return result;
        }
    }
}
