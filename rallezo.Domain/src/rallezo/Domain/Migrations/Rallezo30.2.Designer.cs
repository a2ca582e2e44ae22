using rallezo.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace rallezo.Domain.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261105102922_Rallezo30")]
    public partial class Rallezo30 : Migration
    {

    }
}
