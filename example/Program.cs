/*
 * Shows the data layer end to end. AddDal registers DalOptions with EnableOpsHisotry turned off,
 * and the value is read back. A soft-delete service is then built over a GenericRepository on the
 * caller's own SQLite context. Five books are added, paged through, updated as detached instances,
 * soft-deleted by id, and finally deleted as a range that holds an absent id to show the failure
 * result.
 */
using CalbeTia.Dal.Entities;
using CalbeTia.Dal.Repository;
using CalbeTia.Dal.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CalbeTia.Dal.Example
{
    public class Book : FutureBaseEntity<int>
    {
        public string Title { get; set; }
    }

    /// <summary>
    /// The caller's own context: it maps Book on an open SQLite connection.
    /// </summary>
    public class LibraryContext : DbContext
    {
        private readonly SqliteConnection connection;

        public LibraryContext(SqliteConnection connection)
        {
            this.connection = connection;
        }

        public DbSet<Book> Books { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite(this.connection);
        }
    }

    public static class Program
    {
        public static async Task Main()
        {
            var services = new ServiceCollection();
            services.AddDal(o => o.EnableOpsHisotry = false);
            var options = services.BuildServiceProvider().GetRequiredService<IOptions<DalOptions>>().Value;
            Console.WriteLine($"AddDal: EnableOpsHisotry = {options.EnableOpsHisotry}");

            // The in-memory database exists only while this connection is open; `using var` keeps
            // it open until Main returns, and EnsureCreated then builds the Books table on it.
            using var connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            using var context = new LibraryContext(connection);
            context.Database.EnsureCreated();
            var service = new FutureBaseEntityService<int, Book>(new GenericRepository<int, Book>(context));

            foreach (var title in new[] { "Dune", "Emma", "Ulysses", "Walden", "Beloved" })
            {
                var added = await service.AddAsync(new Book { Title = title });
                Console.WriteLine($"added: {added.Data.Id} {added.Data.Title}");
            }

            // Five rows at three a page: page 0 holds three books and page 1 the other two. The
            // total is 5 both times because it counts every row the specification matches, not
            // just the page.
            for (var page = 0; page < 2; page++)
            {
                var (total, items) = await service.LoadPageAsNoTrackingAsync(new Specification<Book>(null), page, 3);
                Console.WriteLine($"page {page} of {total} rows: {string.Join(", ", items.Select(b => b.Title))}");
            }

            // A fresh table numbers the five books 1 to 5, and the context still tracks them from
            // AddAsync, so these new instances share keys with tracked entities.
            var updated = await service.UpdateRangeForNotTrackedAsync(new[] { new Book { Id = 1, Title = "Dune Messiah" }, new Book { Id = 2, Title = "Persuasion" } });
            Console.WriteLine($"update range: {Outcome(updated)}, {string.Join(", ", (await service.ListAllAsync()).Select(b => b.Title))}");

            var deleted = await service.DeleteForNotTrakedAsync(3);
            var kept = await service.GetByIdAsNoTrackingAsync(3);
            Console.WriteLine($"soft delete 3: {Outcome(deleted)}, row kept: {kept.Title}, IsDeleted = {kept.IsDeleted}");

            // Id 42 was never added, so the whole range fails, book 4 stays as it was, and Message
            // carries the reason.
            var failed = await service.DeleteRangeForNotTrackedAsync(new[] { 4, 42 });
            Console.WriteLine($"delete range 4,42: {Outcome(failed)}, {failed.Message}");
        }

        private static string Outcome(object result)
        {
            // Generic type names carry an arity suffix, e.g. SucceededOpResult`1, so splitting on
            // the backtick leaves SucceededOpResult.
            return result.GetType().Name.Split('`')[0];
        }
    }
}
