/*
 * Holds fixed seed values for a schema migration: one orchestra identifier and a small table
 * pairing section identifiers with role numbers.
 */
using System;
using rallezo.Domain;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

#nullable disable

namespace rallezo.Domain.Migrations
{
    /// <inheritdoc />
    public partial class Rallezo30 : Migration
    {
        /// <summary>
        /// Parsed from a constant string, so every run yields the same identifier.
        /// </summary>
        private static readonly Guid SymphonyOrchestraId = new("5d0f3c2a-8a51-4f8e-9c1b-7a4e2f6b9d10");

        /// <summary>
        /// Section identifiers stay as strings, not Guid values.
        /// </summary>
        private static readonly (string SectionId, int Role)[] BuiltInSectionRoles =
        {
            ("F421B028-878B-451D-AC82-B5AEF42CD20F", 1),
            ("24F89ECE-4CB6-4ABF-A104-26C809E1CAA9", 2),
        };
    }
}
