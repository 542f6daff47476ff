using CalbeTia.Dal.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalbeTia.Dal.Tests
{
    /// <summary>
    /// Hard-delete entity.
    /// </summary>
    public class Note : GenericEntity<int>
    {
        public string Text { get; set; }
    }

    /// <summary>
    /// Soft-delete entity with a row version.
    /// </summary>
    public class Book : FutureBaseEntity<int>
    {
        public string Title { get; set; }
    }

    /// <summary>
    /// SQLite in memory. SQLite has no rowversion, so in this test context only triggers AFTER
    /// INSERT and AFTER UPDATE set RowVersion = randomblob(8), and the Books table is configured
    /// without RETURNING so that EF Core reads the value back after the trigger.
    /// </summary>
    public class TestContext : DbContext
    {
        private readonly SqliteConnection connection;

        public TestContext(SqliteConnection connection)
        {
            this.connection = connection;
        }

        public DbSet<Note> Notes { get; set; }

        public DbSet<Book> Books { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite(this.connection);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Book>().ToTable(t => t.UseSqlReturningClause(false));
        }
    }

    /// <summary>
    /// One database a test: Context is the one the services under test run on; Fresh() opens
    /// another on the same database to seed rows or read back what reached it.
    /// </summary>
    public abstract class DatabaseTest : IDisposable
    {
        private readonly SqliteConnection connection = new SqliteConnection("Data Source=:memory:");

        protected DatabaseTest()
        {
            this.connection.Open();
            this.Context = this.Fresh();
            this.Context.Database.EnsureCreated();
            this.Context.Database.ExecuteSqlRaw(
                "CREATE TRIGGER Books_RowVersion_Insert AFTER INSERT ON Books BEGIN UPDATE Books SET RowVersion = randomblob(8) WHERE rowid = NEW.rowid; END;"
                + "CREATE TRIGGER Books_RowVersion_Update AFTER UPDATE ON Books BEGIN UPDATE Books SET RowVersion = randomblob(8) WHERE rowid = NEW.rowid; END;");
        }

        protected TestContext Context { get; }

        protected TestContext Fresh()
        {
            return new TestContext(this.connection);
        }

        protected int[] SeedNotes(params string[] texts)
        {
            using var db = this.Fresh();
            var notes = texts.Select(t => new Note { Text = t }).ToList();
            db.Notes.AddRange(notes);
            db.SaveChanges();
            return notes.Select(n => n.Id).ToArray();
        }

        protected int[] SeedBooks(params string[] titles)
        {
            using var db = this.Fresh();
            var books = titles.Select(t => new Book { Title = t }).ToList();
            db.Books.AddRange(books);
            db.SaveChanges();
            return books.Select(b => b.Id).ToArray();
        }

        protected List<Note> StoredNotes()
        {
            using var db = this.Fresh();
            return db.Notes.OrderBy(n => n.Id).ToList();
        }

        protected List<Book> StoredBooks()
        {
            using var db = this.Fresh();
            return db.Books.OrderBy(b => b.Id).ToList();
        }

        public void Dispose()
        {
            this.Context.Dispose();
            this.connection.Dispose();
        }
    }
}
