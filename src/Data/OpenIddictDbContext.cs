/*
 * Entity Framework Core context holding only the OpenIddict entities. After the library's mapping,
 * the Subject columns of authorizations and tokens are capped at 255 characters.
 */
using Microsoft.EntityFrameworkCore;
using OpenIddict.EntityFrameworkCore.Models;

namespace ALDENO.API.Data;

public class OpenIddictDbContext(DbContextOptions<OpenIddictDbContext> options) : DbContext(options)
{
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.UseOpenIddict();

        // Ensure the Subject column length is compatible with our players' IDs
        modelBuilder.Entity<OpenIddictEntityFrameworkCoreAuthorization>()
            .Property(a => a.Subject)
            .HasMaxLength(255);
        modelBuilder.Entity<OpenIddictEntityFrameworkCoreToken>()
            .Property(t => t.Subject)
            .HasMaxLength(255);
    }
}
