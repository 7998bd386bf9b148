using GalriNex.Application.Interfaces;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Data;

namespace GalriNex.Tests;

public class StartupTests
{
    [Fact]
    public async Task Seeding_twice_then_admin_signs_in_and_a_wrong_password_does_not()
    {
        using var db = await SeededDb.CreateAsync();
        await DbSeeder.SeedAsync(db.Db);

        var auth = db.Get<IAuthService>();
        var admin = await auth.AuthenticateAsync("admin", "admin123");
        Assert.NotNull(admin);
        Assert.Equal(UserRole.Administrator, admin!.Role);
        Assert.Null(await auth.AuthenticateAsync("admin", "wrong"));
        Assert.Equal(1, db.Db.AppUsers.Count());
        Assert.Equal(6 * Enum.GetValues<UserRole>().Length, db.Db.RolePermissions.Count());
    }
}
