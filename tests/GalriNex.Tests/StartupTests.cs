/*
 * Seeding an already seeded database again must leave exactly one admin user.
 */
using GalriNex.Infrastructure.Data;

namespace GalriNex.Tests;

public class StartupTests
{
    [Fact]
    public async Task Seeding_twice_keeps_one_admin()
    {
        using var db = await SeededDb.CreateAsync();
        await DbSeeder.SeedAsync(db.Db);

        Assert.Equal(1, db.Db.AppUsers.Count());
    }
}
