/*
 * Stores a list of favorite strings for each app in a SQLite-backed Akavache blob cache, keyed by
 * app id. The constructor opens the cache at a fixed machine-wide file path. GetFavoritesForAppId
 * and SetFavoritesForAppId read and write Favorite objects through the cache asynchronously.
 * DeInit disposes the cache and sets the field to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Akavache;
using Akavache.Sqlite3;
using Serilog;

namespace BleLib
{
    public class Favorite
    {
        IEnumerable<string> _favoriteStrings;

        public Favorite(IEnumerable<string> favoriteStrings)
        {
            FavoriteStrings = favoriteStrings;
        }

        public IEnumerable<string> FavoriteStrings { get => _favoriteStrings; set => _favoriteStrings = value; }
    }

    public class FavoritesService
    {
        SQLitePersistentBlobCache _blobCache;
        bool _disposed = false;

        public FavoritesService()
        {
            Log.Debug("FavoritesService; Initializing blob cache");
            try
            {
                _blobCache = new SQLitePersistentBlobCache("C:\\ProgramData\\Socket Mobile\\Capture\\blelib.db", null);
            }
            catch(Exception e)
            {
                Log.Debug("FavoritesService; Initialisation falied: " + e);
                throw e;
            }
        }

        public void DeInit()
        {
            Log.Debug("FavoritesService - DeInit");
            // This guard makes DeInit idempotent, so a second call returns before touching the
            // already released cache.
            if (_disposed == true) return;
            _disposed = true;
            _blobCache?.Dispose();
            _blobCache = null;
        }
        public async Task<Favorite> GetFavoritesForAppId(string appId)
        {
            Log.Debug("FavoritesService - GetFavoritesForAppId; app id: " + appId);
            try
            {
                // Akavache deserializes the Favorite stored under this key, and a missing key
                // surfaces as the KeyNotFoundException handled below.
                Favorite favorite = await _blobCache.GetObject<Favorite>(appId);
                Log.Debug("FavoritesService - GetFavoritesForAppId; Favorites Found favorites: " + String.Join(",", favorite.FavoriteStrings.ToArray()));
                return favorite;
            }
            catch (KeyNotFoundException)
            {
                // An app with nothing stored gets a one-entry list holding FAVORITE_ANY instead of
                // an error, and nothing is written back to the cache.
                Log.Debug("FavoritesService - GetFavoritesForAppId; No Favorites Found, sending default *");
                return new Favorite(new List<string>(){BleConstants.FAVORITE_ANY});
            }
        }

        public async Task SetFavoritesForAppId(string appId, Favorite favorite)
        {
            Log.Debug(string.Format("FavoritesService - SetFavoritesForAppId; app Id: {0}, favorite: {1}",  appId, favorite.FavoriteStrings));
            try
            {
                // This replaces any existing entry for the same app id, and failures are logged
                // and then rethrown to the caller.
                await _blobCache.InsertObject(appId, favorite);
            } catch (Exception exception)
            {
                Log.Error("FavoritesService - SetFavoritesForAppId; Exception: " + exception);
                throw exception;
            }
        }

    }


}
