using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TorroLix.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(TorroLixDbContext))]
[Migration("20261006172928_InitialCreate")]
public partial class InitialCreate : Migration
{
}
