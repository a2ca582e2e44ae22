/*
 * Checks the migrations against the EF Core model on a fresh SQLite file. Each test builds the
 * program's context factory over its own temporary path in InitializeAsync, migrates an empty
 * database, and then checks the resulting schema, a constraint, or a rollback. DisposeAsync frees
 * the provider and pooled connections before it deletes the file.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Domain;
using rallezo.Domain.Entities;
using Xunit;

#pragma warning disable CS0612 // Family.Name and Section.LegacyName are obsolete yet still required columns

namespace rallezo.Tests.Domain;

public sealed class DatabaseMigrationsTests : IAsyncLifetime
{
	/// <summary>
	/// A new GUID per path gives each test its own database file, since xUnit makes a new class
	/// instance for every test.
	/// </summary>
	private readonly string _databasePath = Path.Combine(Path.GetTempPath(), $"rallezo-tests-{Guid.NewGuid():N}.db");
	private ServiceProvider _provider = null!;

	public ValueTask InitializeAsync()
	{
		// The context factory the program registers, over a file nothing has created yet.
		var services = new ServiceCollection();
		services.AddDbContextFactory<ApplicationDbContext>(options => options.UseSqlite(DatabaseConnection.For(_databasePath)));
		_provider = services.BuildServiceProvider();
		return ValueTask.CompletedTask;
	}

	public async ValueTask DisposeAsync()
	{
		await _provider.DisposeAsync();
		// Pooled SQLite connections can keep the file open, so File.Delete runs only after the
		// pools are cleared.
		SqliteConnection.ClearAllPools();
		File.Delete(_databasePath);
	}

	/// <summary>
	/// Each call gets a new context from the factory, cancelled with the running test.
	/// </summary>
	private Task<ApplicationDbContext> CreateContextAsync() =>
		_provider.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync(TestContext.Current.CancellationToken);

	[Fact]
	public async Task Migrate_creates_from_nothing_every_table_and_column_the_model_maps()
	{
		var cancellationToken = TestContext.Current.CancellationToken;
		await using var context = await CreateContextAsync();

		// This fails if the model has changed since the last migration's snapshot, which would
		// leave the schema checks below comparing against migrations that don't cover the model.
		Assert.False(context.Database.HasPendingModelChanges());
		await context.Database.MigrateAsync(cancellationToken);

		Assert.Empty(await context.Database.GetPendingMigrationsAsync(cancellationToken));
		foreach (var table in context.Model.GetRelationalModel().Tables)
		{
			// Each column becomes a string such as "Id notnull=1" for a required column, matching
			// the row format the query below builds from SQLite's own notnull flag.
			var expected = table.Columns.Select(column => $"{column.Name} notnull={(column.IsNullable ? 0 : 1)}").Order().ToList();
			var actual = await context.Database
				.SqlQuery<string>($"SELECT name || ' notnull=' || \"notnull\" AS Value FROM pragma_table_info({table.Name})")
				.ToListAsync(cancellationToken);
			// Both lists are sorted, so column order in the table does not matter.
			Assert.Equal(expected, actual.Order().ToList());
		}

		// The migrations must also seed five names for the built-in symphony orchestra ensemble.
		Assert.Equal(5, await context.EnsembleNames.CountAsync(name => name.EnsembleId == BuiltInEnsembles.SymphonyOrchestraId, cancellationToken));
	}

	[Fact]
	public async Task Sections_of_one_ensemble_share_no_role_but_may_all_have_none()
	{
		var cancellationToken = TestContext.Current.CancellationToken;
		await using var context = await CreateContextAsync();
		await context.Database.MigrateAsync(cancellationToken);

		var familyId = Guid.NewGuid();
		context.Families.Add(new Family { Id = familyId, Name = "Strings" });
		// Sections land in the built-in ensemble unless told otherwise.
		context.Sections.AddRange(
			new Section { Id = Guid.NewGuid(), FamilyId = familyId, LegacyName = "Violin" },
			new Section { Id = Guid.NewGuid(), FamilyId = familyId, LegacyName = "Viola" },
			new Section { Id = Guid.NewGuid(), FamilyId = familyId, LegacyName = "Score", Role = SectionRole.Score });
		// This first save succeeding shows that two sections with no role can sit in one ensemble.
		await context.SaveChangesAsync(cancellationToken);

		context.Sections.Add(new Section { Id = Guid.NewGuid(), FamilyId = familyId, LegacyName = "Second score", Role = SectionRole.Score });
		// A second Score section in the same ensemble is rejected by the database, and EF Core
		// reports that as DbUpdateException.
		await Assert.ThrowsAsync<DbUpdateException>(() => context.SaveChangesAsync(cancellationToken));
	}

	[Fact]
	public async Task Rolling_back_the_last_migration_gives_each_instrument_its_section_again()
	{
		var cancellationToken = TestContext.Current.CancellationToken;
		await using var context = await CreateContextAsync();
		await context.Database.MigrateAsync(cancellationToken);

		var familyId = Guid.NewGuid();
		var sectionId = Guid.NewGuid();
		var instrumentId = Guid.NewGuid();
		context.Families.Add(new Family { Id = familyId, Name = "Strings" });
		context.Sections.Add(new Section { Id = sectionId, FamilyId = familyId, LegacyName = "Violin" });
		context.Instruments.Add(new Instrument { Id = instrumentId, FamilyId = familyId });
		// The join row is the only link between the instrument and its section.
		context.SectionInstruments.Add(new SectionInstrument { SectionId = sectionId, InstrumentId = instrumentId });
		await context.SaveChangesAsync(cancellationToken);

		// Migrates down to the named migration, undoing every migration applied after it.
		await context.GetService<IMigrator>().MigrateAsync("20260821235827_StandardisePaperIds", cancellationToken);

		// Raw SQL reads the Instruments.SectionID column that the rollback restores, since the
		// context's model does not map it; its value must come from the join row.
		Assert.Equal([sectionId], await context.Database.SqlQuery<Guid>($"SELECT SectionID AS Value FROM Instruments").ToListAsync(cancellationToken));
	}
}
