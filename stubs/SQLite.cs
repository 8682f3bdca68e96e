// Stand-in for the maker's Braroro.Mizar.Libs.DataPersistence.SQLite, handing on to
// Microsoft.EntityFrameworkCore.Sqlite.
using Braroro.Mizar.Libs.DependencyInjection;
using Braroro.Mizar.TC.Libs.Abstractions.DataPersistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Braroro.Mizar.Libs.DataPersistence.SQLite
{
    /// <summary>
    /// Serves registered types as <see cref="IRepository{T}"/> over the SQLite database of the
    /// "ConnectionStrings:SQLite" setting.
    /// </summary>
    public static class SQLiteExtensions
    {
        /// <summary>
        /// Registers the repositories that <paramref name="configure"/> names. Their tables are
        /// created when the first of them is served.
        /// </summary>
        public static void UseDataPersistenceSQLite<T>(this DependencyFactoryBase<T> factory, Action<SQLiteContext> configure)
            where T : DependencyFactoryBase<T>, new()
        {
            SQLiteContext context = new SQLiteContext(factory.Services);
            configure(context);
            factory.Services.AddSingleton(provider =>
            {
                SQLiteDatabase database = new SQLiteDatabase(provider.GetRequiredService<IConfiguration>().GetConnectionString("SQLite"), context.Models);
                using (DbContext db = database.Open())
                {
                    db.Database.EnsureCreated();
                }

                return database;
            });
        }
    }

    /// <summary>
    /// Registers the types stored in the database.
    /// </summary>
    public sealed class SQLiteContext
    {
        private readonly IServiceCollection services;

        internal SQLiteContext(IServiceCollection services)
        {
            this.services = services;
        }

        internal List<Action<ModelBuilder>> Models { get; } = new List<Action<ModelBuilder>>();

        public SQLiteTable<T> RegisterRepository<T>()
            where T : class
        {
            SQLiteTable<T> table = new SQLiteTable<T>();
            this.Models.Add(table.Build);
            this.services.AddSingleton<IRepository<T>>(provider => new SQLiteRepository<T>(provider.GetRequiredService<SQLiteDatabase>()));
            return table;
        }
    }

    /// <summary>
    /// The table of one type: exactly its keys and properties.
    /// </summary>
    public sealed class SQLiteTable<T>
        where T : class
    {
        private readonly List<string> keys = new List<string>();
        private readonly List<string> properties = new List<string>();

        public SQLiteTable<T> AddKeys(Expression<Func<T, object>> keys)
        {
            this.keys.AddRange(Names(keys));
            return this;
        }

        public SQLiteTable<T> AddProperties(params Expression<Func<T, object>>[] properties)
        {
            this.properties.AddRange(properties.SelectMany(Names));
            return this;
        }

        internal void Build(ModelBuilder modelBuilder)
        {
            var entity = modelBuilder.Entity<T>();
            foreach (string name in typeof(T).GetProperties().Select(p => p.Name).Except(this.keys).Except(this.properties))
            {
                entity.Ignore(name);
            }

            entity.HasKey(this.keys.ToArray());
        }

        /// <summary>
        /// The member names of <c>e =&gt; e.A</c> or <c>e =&gt; new { e.A, e.B }</c>.
        /// </summary>
        private static IEnumerable<string> Names(Expression<Func<T, object>> members)
        {
            Expression body = members.Body is UnaryExpression convert ? convert.Operand : members.Body;
            IEnumerable<Expression> list = body is NewExpression created ? created.Arguments : new[] { body };
            return list.Select(member => ((MemberExpression)member).Member.Name);
        }
    }

    /// <summary>
    /// The database: a new context for each operation, so repositories serve several threads.
    /// </summary>
    internal sealed class SQLiteDatabase
    {
        private readonly DbContextOptions options;
        private readonly List<Action<ModelBuilder>> models;

        public SQLiteDatabase(string connectionString, List<Action<ModelBuilder>> models)
        {
            this.options = new DbContextOptionsBuilder().UseSqlite(connectionString).Options;
            this.models = models;
        }

        public DbContext Open() => new ModelContext(this.options, this.models);

        private sealed class ModelContext : DbContext
        {
            private readonly List<Action<ModelBuilder>> models;

            public ModelContext(DbContextOptions options, List<Action<ModelBuilder>> models)
                : base(options)
            {
                this.models = models;
            }

            protected override void OnModelCreating(ModelBuilder modelBuilder)
            {
                this.models.ForEach(model => model(modelBuilder));
            }
        }
    }

    /// <summary>
    /// The rows of one registered type.
    /// </summary>
    internal sealed class SQLiteRepository<T> : IRepository<T>
        where T : class
    {
        private readonly SQLiteDatabase database;

        public SQLiteRepository(SQLiteDatabase database)
        {
            this.database = database;
        }

        public T Get(params object[] keys)
        {
            using DbContext db = this.database.Open();
            return db.Set<T>().Find(keys);
        }

        public void Add(T item)
        {
            using DbContext db = this.database.Open();
            db.Add(item);
            db.SaveChanges();
        }

        public void Update(T item)
        {
            using DbContext db = this.database.Open();
            db.Update(item);
            db.SaveChanges();
        }

        public T[] GetAll(Expression<Func<T, bool>> predicate)
        {
            using DbContext db = this.database.Open();
            return db.Set<T>().AsNoTracking().Where(predicate).ToArray();
        }

        public int Delete(IEnumerable<T> items)
        {
            using DbContext db = this.database.Open();
            db.RemoveRange(items);
            return db.SaveChanges();
        }

        public int Delete(Expression<Func<T, bool>> predicate)
        {
            using DbContext db = this.database.Open();
            return db.Set<T>().Where(predicate).ExecuteDelete();
        }
    }
}
