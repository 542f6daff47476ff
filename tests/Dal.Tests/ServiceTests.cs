/*
 * Runs the generic service and the soft-delete service against one in-memory SQLite context, and
 * checks both the results they return and what actually reached the database. Each test seeds rows
 * and reads them back through fresh contexts from DatabaseTest, so assertions see stored state
 * rather than the services' change tracker. The tests cover option registration, adds, reads,
 * single and range updates and deletes, deferred saves, specification queries, paging, existence
 * checks, row-version conflicts and soft deletion.
 */
using CalbeTia.Dal.Repository;
using CalbeTia.Dal.Services;
using CalbeTia.OpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace CalbeTia.Dal.Tests
{
    public class ServiceTests : DatabaseTest
    {
        /// <summary>
        /// Both services run on the same Context, so they share its change tracker and any changes
        /// left pending by either.
        /// </summary>
        private readonly GenericService<int, Note> notes;
        private readonly FutureBaseEntityService<int, Book> books;

        public ServiceTests()
        {
            this.notes = new GenericService<int, Note>(new GenericRepository<int, Note>(this.Context));
            this.books = new FutureBaseEntityService<int, Book>(new GenericRepository<int, Book>(this.Context));
        }

        /// <summary>
        /// Reads through a fresh context ordered by Id, so it shows only what was saved.
        /// </summary>
        private List<string> NoteTexts()
        {
            return this.StoredNotes().Select(n => n.Text).ToList();
        }

        [Fact]
        public void AddDal_RegistersOptionsWithDefaultOrConfiguredValue()
        {
            var defaults = new ServiceCollection();
            defaults.AddDal();
            // Without a configure action EnableOpsHisotry defaults to true; the second collection
            // shows that the action overrides it.
            Assert.True(defaults.BuildServiceProvider().GetRequiredService<IOptions<DalOptions>>().Value.EnableOpsHisotry);

            var configured = new ServiceCollection();
            configured.AddDal(o => o.EnableOpsHisotry = false);
            Assert.False(configured.BuildServiceProvider().GetRequiredService<IOptions<DalOptions>>().Value.EnableOpsHisotry);
        }

        [Fact]
        public async Task Add_InsertsRowsAndReturnsGeneratedKey()
        {
            var added = await this.notes.AddAsync(new Note { Text = "a" });
            await this.notes.AddRangeAsync(new[] { new Note { Text = "b" }, new Note { Text = "c" } });

            Assert.IsType<SucceededOpResult<Note>>(added);
            // The key generated on save is copied back to the returned Data and matches the first
            // stored row.
            Assert.Equal(this.StoredNotes()[0].Id, added.Data.Id);
            Assert.Equal(new[] { "a", "b", "c" }, this.NoteTexts());
        }

        [Fact]
        public async Task NullEntity_ThrowsInGenericServiceAndFailsInSoftDeleteService()
        {
            await Assert.ThrowsAsync<ArgumentNullException>(() => this.notes.AddAsync(null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => this.notes.AddRangeAsync(null));
            // The two services differ on null: the generic one throws ArgumentNullException, while
            // the soft-delete one returns a FailedOpResult and stores nothing.
            Assert.IsType<FailedOpResult<Book>>(await this.books.AddAsync(null));
            Assert.Empty(this.StoredBooks());
        }

        [Fact]
        public async Task GetById_ReadsTrackedOrUntrackedRow()
        {
            var id = this.SeedNotes("a")[0];

            var tracked = await this.notes.GetByIdAsync(id);
            var untracked = await this.notes.GetByIdAsNoTrackingAsync(id);
#pragma warning disable CS0618
            // GetAsync is marked obsolete, hence the suppressed CS0618; it is expected to return
            // the very instance GetByIdAsync already tracks.
            Assert.Same(tracked, await this.notes.GetAsync(id));
#pragma warning restore CS0618

            Assert.Equal(EntityState.Unchanged, this.Context.Entry(tracked).State);
            Assert.Equal(EntityState.Detached, this.Context.Entry(untracked).State);
            Assert.Equal("a", untracked.Text);
            // An absent key gives null from both reads rather than throwing.
            Assert.Null(await this.notes.GetByIdAsync(99));
            Assert.Null(await this.notes.GetByIdAsNoTrackingAsync(99));
        }

        [Fact]
        public async Task UpdateOne_WritesDetachedOrTrackedEntity()
        {
            var ids = this.SeedNotes("a", "b");

            // The detached note is matched by key and written; the tracked one is saved after an
            // in-place change.
            Assert.IsType<SucceededOpResult<Note>>(await this.notes.UpdateForNotTrackedAsync(new Note { Id = ids[0], Text = "a2" }));
            var tracked = await this.notes.GetByIdAsync(ids[1]);
            tracked.Text = "b2";
            await this.notes.UpdateForTrackedAsync(tracked);

            Assert.Equal(new[] { "a2", "b2" }, this.NoteTexts());
        }

        [Fact]
        public async Task AbsentId_GivesNotFoundAndWritesNothing()
        {
            var noteId = this.SeedNotes("a")[0];
            var bookId = this.SeedBooks("a")[0];

            // Id 99 does not exist, so both services return NotFoundOpResult for update and
            // delete. The stored note and book stay untouched, and the book is still not flagged
            // deleted.
            Assert.IsType<NotFoundOpResult<Note>>(await this.notes.UpdateForNotTrackedAsync(new Note { Id = 99, Text = "x" }));
            Assert.IsType<NotFoundOpResult<Note>>(await this.notes.DeleteForNotTrakedAsync(99));
            Assert.IsType<NotFoundOpResult<Book>>(await this.books.UpdateForNotTrackedAsync(new Book { Id = 99, Title = "x" }));
            Assert.IsType<NotFoundOpResult<Book>>(await this.books.DeleteForNotTrakedAsync(99));

            Assert.Equal(noteId, Assert.Single(this.StoredNotes()).Id);
            var book = Assert.Single(this.StoredBooks());
            Assert.Equal((bookId, "a", false), (book.Id, book.Title, book.IsDeleted));
        }

        [Fact]
        public async Task UpdateRange_WritesDetachedOrTrackedEntities()
        {
            var ids = this.SeedNotes("a", "b");

            var result = await this.notes.UpdateRangeForNotTrackedAsync(new[] { new Note { Id = ids[0], Text = "a2" }, new Note { Id = ids[1], Text = "b2" } });
            Assert.IsType<SucceededOpResult<IEnumerable<Note>>>(result);
            Assert.Equal(new[] { "a2", "b2" }, this.NoteTexts());

            // Query returns entities tracked by Context, which is why editing them and calling the
            // tracked update writes a23 and b23.
            var tracked = this.notes.Query(new Specification<Note>(null)).ToList();
            tracked.ForEach(n => n.Text += "3");
            await this.notes.UpdateRangeForTrackedAsync(tracked);
            Assert.Equal(new[] { "a23", "b23" }, this.NoteTexts());
        }

        [Fact]
        public async Task Range_FailsWholeOnAbsentIdsAndThrowsOnRepeatedIds()
        {
            var noteId = this.SeedNotes("a")[0];
            var bookId = this.SeedBooks("a")[0];

            // Each call mixes one existing key with absent ones. Every range call fails as a
            // whole, and its message lists the absent keys joined by commas, e.g. 98,99.
            var updateNotes = await this.notes.UpdateRangeForNotTrackedAsync(new[] { new Note { Id = noteId, Text = "x" }, new Note { Id = 98, Text = "y" }, new Note { Id = 99, Text = "z" } });
            var deleteNotes = await this.notes.DeleteRangeForNotTrackedAsync(new[] { noteId, 98, 99 });
            var updateBooks = await this.books.UpdateRangeForNotTrackedAsync(new[] { new Book { Id = bookId, Title = "x" }, new Book { Id = 98, Title = "y" } });
            var deleteBooks = await this.books.DeleteRangeForNotTrackedAsync(new[] { bookId, 98 });

            Assert.Contains("98,99", Assert.IsType<FailedOpResult<IEnumerable<Note>>>(updateNotes).Message);
            Assert.Contains("98,99", Assert.IsType<FailedOpResult<IEnumerable<Note>>>(deleteNotes).Message);
            Assert.Contains("98", Assert.IsType<FailedOpResult<IEnumerable<Book>>>(updateBooks).Message);
            Assert.Contains("98", Assert.IsType<FailedOpResult<IEnumerable<Book>>>(deleteBooks).Message);

            // A key repeated in the input throws ArgumentException instead of returning a result.
            await Assert.ThrowsAsync<ArgumentException>(() => this.notes.UpdateRangeForNotTrackedAsync(new[] { new Note { Id = noteId, Text = "x" }, new Note { Id = noteId, Text = "y" } }));
            await Assert.ThrowsAsync<ArgumentException>(() => this.notes.DeleteRangeForNotTrackedAsync(new[] { noteId, noteId }));
            // Saving the shared context here proves the failed and thrown calls left nothing
            // pending: only note a remains and the book is unchanged.
            await this.Context.SaveChangesAsync();

            Assert.Equal(new[] { "a" }, this.NoteTexts());
            var book = Assert.Single(this.StoredBooks());
            Assert.Equal(("a", false), (book.Title, book.IsDeleted));
        }

        [Fact]
        public async Task DeleteOne_RemovesRowByIdOrTrackedEntity()
        {
            var ids = this.SeedNotes("a", "b", "c");

            // Deleting by id and deleting a tracked entity both remove rows from the hard-delete
            // table, leaving only c.
            Assert.IsType<SucceededOpResult<Note>>(await this.notes.DeleteForNotTrakedAsync(ids[0]));
            await this.notes.DeleteForTrackedAsync(await this.notes.GetByIdAsync(ids[1]));

            Assert.Equal(new[] { "c" }, this.NoteTexts());
        }

        [Fact]
        public async Task DeleteRange_RemovesRowsByIdsOrTrackedEntities()
        {
            var ids = this.SeedNotes("a", "b", "c", "d");

            Assert.IsType<SucceededOpResult<IEnumerable<Note>>>(await this.notes.DeleteRangeForNotTrackedAsync(new[] { ids[0], ids[1] }));
            // The tracked range comes from a criteria query, so only note c is removed this way.
            await this.notes.DeleteRangeForTrackedAsync(this.notes.Query(new Specification<Note>(n => n.Text == "c")).ToList());

            Assert.Equal(new[] { "d" }, this.NoteTexts());
        }

        [Fact]
        public async Task DeferredSave_WritesNothingUntilSaveChanges()
        {
            var ids = this.SeedNotes("a", "b");

            // Three writes with saveChanges false: the insert, update and delete stay pending, and
            // the stored texts are still a and b.
            await this.notes.AddAsync(new Note { Text = "c" }, saveChanges: false);
            await this.notes.UpdateForNotTrackedAsync(new Note { Id = ids[0], Text = "a2" }, saveChanges: false);
            await this.notes.DeleteForNotTrakedAsync(ids[1], saveChanges: false);
            Assert.Equal(new[] { "a", "b" }, this.NoteTexts());

            // One save commits all three and reports 3 rows: b is gone, a became a2, and c follows
            // it by Id.
            Assert.Equal(3, await this.notes.SaveChangesAsync());
            Assert.Equal(new[] { "a2", "c" }, this.NoteTexts());
        }

        [Fact]
        public async Task QueryBySpecification_MatchesCriteriaOrEveryRow()
        {
            this.SeedNotes("a", "b", "c");
            var notB = new Specification<Note>(n => n.Text != "b");

            // With criteria that exclude b, Query, ListAsync and CountAsync agree on a and c,
            // while ListAllAsync returns every row.
            Assert.Equal(new[] { "a", "c" }, this.notes.Query(notB).Select(n => n.Text).ToList());
            Assert.Equal(new[] { "a", "c" }, (await this.notes.ListAsync(notB)).Select(n => n.Text));
            Assert.Equal(new[] { "a", "b", "c" }, (await this.notes.ListAllAsync()).Select(n => n.Text));
            Assert.Equal(2, await this.notes.CountAsync(notB));
            Assert.Equal("b", (await this.notes.FirstAsync(new Specification<Note>(n => n.Text == "b"))).Text);
            // FirstOrDefaultAsync gives null when nothing matches, where FirstAsync would throw.
            Assert.Null(await this.notes.FirstOrDefaultAsync(new Specification<Note>(n => n.Text == "z")));
        }

        [Fact]
        public async Task LoadPage_CountsTotalAndReadsPageFromZeroUntracked()
        {
            this.SeedNotes("a", "b", "c", "d", "e");

            // The criteria leave b, c, d and e, so total is 4. Pages are zero-based, so page 1 of
            // size 2 skips b and c and returns d and e, all detached.
            var (total, items) = await this.notes.LoadPageAsNoTrackingAsync(new Specification<Note>(n => n.Text != "a"), 1, 2);
            Assert.Equal(4, total);
            Assert.Equal(new[] { "d", "e" }, items.Select(n => n.Text));
            Assert.All(items, n => Assert.Equal(EntityState.Detached, this.Context.Entry(n).State));

            // In the second overload the first specification only filters for the count (5 rows)
            // and the paged one selects a and b; obsolete PageByAsync returns the same page
            // without a total.
            var pageSpec = new Specification<Note>(null).ApplyPaging(new Pagination(0, 2));
            (total, items) = await this.notes.LoadPageAsNoTrackingAsync(new Specification<Note>(null), pageSpec);
            Assert.Equal(5, total);
            Assert.Equal(new[] { "a", "b" }, items.Select(n => n.Text));
#pragma warning disable CS0618
            Assert.Equal(new[] { "a", "b" }, (await this.notes.PageByAsync(pageSpec)).Select(n => n.Text));
#pragma warning restore CS0618
        }

        [Fact]
        public async Task CheckExistence_SplitsInputsAndRowsIntoThreeSets()
        {
            var ids = this.SeedNotes("a", "b", "c", "d");
            // Inputs ids[1], ids[2] and 99 are checked against rows with Id >= ids[1] (ids[1],
            // ids[2], ids[3]). So 99 exists only in the inputs, ids[3] only in the database, and
            // ids[1] and ids[2] in both.
            var inputs = new[] { ids[1], ids[2], 99 };

            var tracked = await this.notes.CheckExistenceAsTrackedAsync(inputs, n => n.Id >= ids[1]);
            var untracked = await this.notes.CheckExistenceAsNoTrackingAsync(inputs, n => n.Id >= ids[1]);
            // The in-memory check compares the inputs with the given dictionary, which holds only
            // ids[3], so no input is shared.
            var inMemory = this.notes.CheckExistenceInMemory(inputs, new Dictionary<int, Note> { [ids[3]] = new Note { Id = ids[3] } });

            foreach (var existence in new[] { tracked, untracked })
            {
                Assert.Equal(new[] { 99 }, existence.ExistedOnlyInInputs);
                Assert.Equal(new[] { ids[3] }, existence.ExistedOnlyInDB.Keys);
                Assert.Equal(new[] { ids[1], ids[2] }, existence.Shared.Keys.OrderBy(k => k));
            }
            // The tracked variant returns entities the context tracks; the untracked one returns
            // detached copies.
            Assert.Equal(EntityState.Unchanged, this.Context.Entry(tracked.Shared[ids[1]]).State);
            Assert.Equal(EntityState.Detached, this.Context.Entry(untracked.Shared[ids[1]]).State);
            Assert.Equal(new[] { ids[1], ids[2], 99 }, inMemory.ExistedOnlyInInputs);
            Assert.Empty(inMemory.Shared);
            // Repeated input keys throw ArgumentException even against an empty dictionary.
            Assert.Throws<ArgumentException>(() => this.notes.CheckExistenceInMemory(new[] { 1, 1 }, new Dictionary<int, Note>()));
        }

        [Fact]
        public async Task OptimisticUpdate_TakesStoredVersionAndUpdatesEveryInput()
        {
            var ids = this.SeedBooks("a", "b");
            var before = this.StoredBooks()[0].RowVersion;

            // The detached book carries no RowVersion, yet the update succeeds and the trigger
            // gives the row a new version.
            Assert.IsType<SucceededOpResult<Book>>(await this.books.UpdateForNotTrackedAsync(new Book { Id = ids[0], Title = "a2" }));
            Assert.NotEqual(before, this.StoredBooks()[0].RowVersion);

            // ids[0] appears twice; the stored title a4 shows that the later input wins and every
            // input is applied.
            var inputs = new[] { new Book { Id = ids[0], Title = "a3" }, new Book { Id = ids[0], Title = "a4" }, new Book { Id = ids[1], Title = "b2" } };
            Assert.IsType<SucceededOpResult<IEnumerable<Book>>>(await this.books.UpdateRangeForNotTrackedAsync(inputs));
            Assert.Equal(new[] { "a4", "b2" }, this.StoredBooks().Select(b => b.Title));
        }

        [Fact]
        public async Task OptimisticUpdate_WriteByOtherContextBeforeSaveThrows()
        {
            var ids = this.SeedBooks("a", "b");

            // An unsaved update for the first book sits on Context, and an unsaved range update
            // for the second sits on a separate context.
            await this.books.UpdateForNotTrackedAsync(new Book { Id = ids[0], Title = "mine" }, saveChanges: false);
            using var rangeContext = this.Fresh();
            var rangeBooks = new FutureBaseEntityService<int, Book>(new GenericRepository<int, Book>(rangeContext));
            await rangeBooks.UpdateRangeForNotTrackedAsync(new[] { new Book { Id = ids[1], Title = "mine" } }, saveChanges: false);

            // Another context overwrites both rows, and the update trigger gives each a new
            // RowVersion.
            using (var other = this.Fresh())
            {
                other.Books.ToList().ForEach(b => b.Title = "theirs");
                other.SaveChanges();
            }

            // Each pending save now fails its version check with DbUpdateConcurrencyException, and
            // the other context's titles stay stored.
            await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => this.books.SaveChangesAsync());
            await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => rangeBooks.SaveChangesAsync());
            Assert.All(this.StoredBooks(), b => Assert.Equal("theirs", b.Title));
        }

        [Fact]
        public async Task SoftDelete_FlagsRowsAndKeepsThem()
        {
            // An IsDeleted of true on a new book is not kept: the stored row starts as not
            // deleted.
            var added = await this.books.AddAsync(new Book { Title = "a", IsDeleted = true });
            Assert.False(this.StoredBooks()[0].IsDeleted);
            var ids = this.SeedBooks("b", "c", "d", "e");

            // Four delete paths (by id, tracked, range by ids, tracked range) each only set
            // IsDeleted, so all five rows remain.
            Assert.IsType<SucceededOpResult<Book>>(await this.books.DeleteForNotTrakedAsync(added.Data.Id));
            await this.books.DeleteForTrackedAsync(await this.books.GetByIdAsync(ids[0]));
            Assert.IsType<SucceededOpResult<IEnumerable<Book>>>(await this.books.DeleteRangeForNotTrackedAsync(new[] { ids[1], ids[2] }));
            await this.books.DeleteRangeForTrackedAsync(this.books.Query(new Specification<Book>(b => b.Id == ids[3])).ToList());

            Assert.Equal(5, this.StoredBooks().Count);
            Assert.All(this.StoredBooks(), b => Assert.True(b.IsDeleted));
        }
    }
}
