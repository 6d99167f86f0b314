using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using GaltaTia.Interfaces;
using SQLite;
using Xamarin.Forms;

namespace GaltaTia.Data
{
    /// <summary>
    /// The table of T in the platform's SQLite database. The table is created when missing. Calls
    /// come from the UI thread and from background tasks, so each runs under the connection's lock.
    /// </summary>
    public class GenericRepository<T> where T : new()
    {
        readonly SQLiteConnection connection;

        public GenericRepository()
        {
            connection = DependencyService.Get<IDatabase>().GetConnection();
            lock (connection)
            {
                connection.CreateTable<T>();
            }
        }

        public List<T> GetAll()
        {
            lock (connection) return connection.Table<T>().ToList();
        }

        public T GetSingleItem(Expression<Func<T, bool>> predicate)
        {
            lock (connection) return connection.Table<T>().Where(predicate).FirstOrDefault();
        }

        public List<T> GetList(Expression<Func<T, bool>> predicate)
        {
            lock (connection) return connection.Table<T>().Where(predicate).ToList();
        }

        public void Insert(T item)
        {
            lock (connection) connection.Insert(item);
        }

        public void InsertItems(IEnumerable<T> items)
        {
            lock (connection) connection.InsertAll(items);
        }

        public void Update(T item)
        {
            lock (connection) connection.Update(item);
        }

        public void Delete(T item)
        {
            lock (connection) connection.Delete(item);
        }

        public void DeleteList(IEnumerable<T> items)
        {
            lock (connection)
            {
                connection.RunInTransaction(() =>
                {
                    foreach (T item in items)
                    {
                        connection.Delete(item);
                    }
                });
            }
        }

        public void DeleteAll()
        {
            lock (connection) connection.DeleteAll<T>();
        }
    }
}
