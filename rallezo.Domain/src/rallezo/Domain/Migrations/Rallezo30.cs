/*
 * Upgrades an existing database through a fixed order of steps. New columns on existing tables
 * come first, with defaults so current rows still satisfy NOT NULL. Section roles are filled in
 * next. Then the new tables are created and each instrument's single section link is copied into a
 * join table before the old column is dropped. A built-in ensemble is seeded with names in five
 * cultures, indexes and foreign keys tie everything together, and canvas lengths are rescaled
 * last. Defaults, role data and rescaling come from SymphonyOrchestraId, BuiltInSectionRoles and
 * ScaleCanvasLengths, members of the same partial class.
 */
#pragma warning disable CA1861 // Avoid constant arrays as arguments

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace rallezo.Domain.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261105102922_Rallezo30")]
    public partial class Rallezo30 : Migration
    {
        #region Methods

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing DisplayIndex values on instruments are discarded here, and nothing in Up
            // copies them anywhere first.
            migrationBuilder.DropColumn("DisplayIndex", "Instruments", null);

            // The column is NOT NULL, so every existing section gets SymphonyOrchestraId as its
            // ensemble. The foreign key added near the end of Up points this column at Ensembles,
            // so that default has to match an Ensembles ID for existing rows to stay consistent.
            migrationBuilder.AddColumn<Guid>("EnsembleID", "Sections", "TEXT", null, null, false, null, false, SymphonyOrchestraId, null, null, null, null, null, null, null);
            // Existing sections start as not built-in and enabled (IsEnabled defaults to true).
            // Kind and Role default to 0, and a Role of 0 is the one value the filtered unique
            // index below leaves unconstrained.
            migrationBuilder.AddColumn<bool>("IsBuiltIn", "Sections", "INTEGER", null, null, false, null, false, false, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<bool>("IsEnabled", "Sections", "INTEGER", null, null, false, null, false, true, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<int>("Kind", "Sections", "INTEGER", null, null, false, null, false, 0, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<int>("Role", "Sections", "INTEGER", null, null, false, null, false, 0, null, null, null, null, null, null, null);

            // This runs after Role exists and before IX_Sections_EnsembleID_Role is created.
            // Because every existing section now shares one ensemble, any two pairs here that set
            // the same non-zero Role on matching sections would make that index creation fail.
            foreach ((string Name, int Role) in BuiltInSectionRoles)
            {
                // The match is against upper(ID), so a Name only hits a row when written in upper
                // case. Single quotes in Name are doubled, so a value such as O'X becomes 'O''X'
                // and cannot end the SQL literal early. Role is an int and goes in as a bare
                // number.
                migrationBuilder.Sql($"UPDATE Sections SET Role = {Role} WHERE upper(ID) = '{Name.Replace("'", "''")}';");
            }

            // Nullable with no default, so existing sections belong to no naming group until one
            // is assigned; the Restrict key added at the end then protects any group that is in
            // use.
            migrationBuilder.AddColumn<Guid>("SectionNamingGroupID", "Sections", "TEXT", null, null, false, null, true, null, null, null, null, null, null, null, null);
            // Nullable text, so current print defaults read NULL here.
            migrationBuilder.AddColumn<string>("CopyNumbering", "SectionPrintDefaults", "TEXT", null, null, false, null, true, null, null, null, null, null, null, null, null);
            // Names and abbreviations that already exist are marked as not built-in, since the
            // default is false.
            migrationBuilder.AddColumn<bool>("IsBuiltIn", "SectionNames", "INTEGER", null, null, false, null, false, false, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<bool>("IsBuiltIn", "SectionAbbreviations", "INTEGER", null, null, false, null, false, false, null, null, null, null, null, null, null);
            // Like Sections.EnsembleID, existing quick instrumentations are assigned
            // SymphonyOrchestraId. The Cascade key added later deletes them together with their
            // ensemble.
            migrationBuilder.AddColumn<Guid>("EnsembleID", "QuickInstrumentations", "TEXT", null, null, false, null, false, SymphonyOrchestraId, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<string>("Structure", "QuickInstrumentations", "TEXT", null, null, false, null, true, null, null, null, null, null, null, null, null);
            // Every canvas column from here down to UseFoldoutSubNumbering is nullable and has no
            // default, so each existing canvas object reads NULL for all of them until it is saved
            // with values.
            migrationBuilder.AddColumn<int>("ArrowHeadsPerPage", "CanvasObjects", "INTEGER", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<string>("ArrowHexColor", "CanvasObjects", "TEXT", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<string>("BackgroundsJson", "CanvasObjects", "TEXT", null, null, false, null, true, null, null, null, null, null, null, null, null);
            // REAL columns keep fractional lengths; the rescale at the end of Up runs after all
            // these columns have been added.
            migrationBuilder.AddColumn<double>("CornerMarginMm", "CanvasObjects", "REAL", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<string>("CurvesJson", "CanvasObjects", "TEXT", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<int>("CutLinkStyle", "CanvasObjects", "INTEGER", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<int>("CutMarkerStyle", "CanvasObjects", "INTEGER", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<int>("EndArrowHead", "CanvasObjects", "INTEGER", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<string>("EndLabel", "CanvasObjects", "TEXT", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<double>("EndLabelDxMm", "CanvasObjects", "REAL", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<double>("EndLabelDyMm", "CanvasObjects", "REAL", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<int>("EndPageIndex", "CanvasObjects", "INTEGER", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<double>("EndXMm", "CanvasObjects", "REAL", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<double>("EndYMm", "CanvasObjects", "REAL", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<string>("FoldoutSubNumberSeparator", "CanvasObjects", "TEXT", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<int>("FoldoutSubNumberStyle", "CanvasObjects", "INTEGER", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<bool>("HasBackground", "CanvasObjects", "INTEGER", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<bool>("IsCircle", "CanvasObjects", "INTEGER", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<string>("LabelFont", "CanvasObjects", "TEXT", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<double>("LabelFontSize", "CanvasObjects", "REAL", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<string>("LabelHexColor", "CanvasObjects", "TEXT", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<bool>("LabelIsBold", "CanvasObjects", "INTEGER", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<bool>("LabelIsItalic", "CanvasObjects", "INTEGER", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<int>("LineStyle", "CanvasObjects", "INTEGER", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<double>("MarkerHeightMm", "CanvasObjects", "REAL", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<string>("MarkerHexColor", "CanvasObjects", "TEXT", null, null, false, null, true, null, null, null, null, null, null, null, null);
            // Declared as float in C# but stored as REAL, the same SQLite storage type as the
            // double columns.
            migrationBuilder.AddColumn<float>("MarkerLineWidth", "CanvasObjects", "REAL", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<bool>("MirrorOnEvenPages", "CanvasObjects", "INTEGER", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<string>("NumberingSectionsJson", "CanvasObjects", "TEXT", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<string>("OutlineJson", "CanvasObjects", "TEXT", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<string>("PathJson", "CanvasObjects", "TEXT", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<string>("Prefix", "CanvasObjects", "TEXT", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<bool>("SkipLastPage", "CanvasObjects", "INTEGER", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<int>("StartArrowHead", "CanvasObjects", "INTEGER", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<int>("StartCorner", "CanvasObjects", "INTEGER", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<string>("StartLabel", "CanvasObjects", "TEXT", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<double>("StartLabelDxMm", "CanvasObjects", "REAL", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<double>("StartLabelDyMm", "CanvasObjects", "REAL", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<int>("StartPageIndex", "CanvasObjects", "INTEGER", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<double>("StartXMm", "CanvasObjects", "REAL", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<double>("StartYMm", "CanvasObjects", "REAL", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<string>("Suffix", "CanvasObjects", "TEXT", null, null, false, null, true, null, null, null, null, null, null, null, null);
            migrationBuilder.AddColumn<bool>("UseFoldoutSubNumbering", "CanvasObjects", "INTEGER", null, null, false, null, true, null, null, null, null, null, null, null, null);

            // Ensembles must exist before EnsembleNames, FileNamingProfiles,
            // InstrumentationParsingSchemes and SectionNamingGroups, because each of them declares
            // a foreign key to it. It has no outgoing keys itself.
            migrationBuilder.CreateTable(
                name: "Ensembles",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", nullable: false),
                    IsBuiltIn = table.Column<bool>(type: "INTEGER", nullable: false),
                    DisplayIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    ShorthandKey = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    ShorthandMatches = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_Ensembles", x => x.ID));

            // One row per part override under a section print default. The override settings are
            // nullable, so a NULL leaves that value to the section default.
            migrationBuilder.CreateTable(
                name: "PartPrintOverrides",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", nullable: false),
                    InstrumentID = table.Column<Guid>(type: "TEXT", nullable: true),
                    PaperID = table.Column<Guid>(type: "TEXT", nullable: true),
                    SectionPrintDefaultID = table.Column<Guid>(type: "TEXT", nullable: false),
                    CopyNumbering = table.Column<string>(type: "TEXT", nullable: true),
                    Designation = table.Column<int>(type: "INTEGER", nullable: true),
                    DeskNumberPrefix = table.Column<string>(type: "TEXT", nullable: true),
                    DisplayIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    NumCopies = table.Column<int>(type: "INTEGER", nullable: true),
                    PartNumber = table.Column<int>(type: "INTEGER", nullable: true),
                    PrintPartNumbers = table.Column<bool>(type: "INTEGER", nullable: true),
                    PrintType = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // The row is keyed by its own ID rather than by InstrumentID, and the index on
                    // InstrumentID below is not unique, so one instrument may have several
                    // overrides.
                    table.PrimaryKey("PK_PartPrintOverrides", x => x.ID);
                    // Deleting an instrument deletes its overrides along with it.
                    table.ForeignKey(
                        name: "FK_PartPrintOverrides_Instruments_InstrumentID",
                        column: x => x.InstrumentID,
                        principalTable: "Instruments",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a paper keeps the override and clears its PaperID to NULL, which
                    // the nullable column allows.
                    table.ForeignKey(
                        name: "FK_PartPrintOverrides_Papers_PaperID",
                        column: x => x.PaperID,
                        principalTable: "Papers",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.SetNull);
                    // Deleting a section print default deletes every override that refers to it.
                    table.ForeignKey(
                        name: "FK_PartPrintOverrides_SectionPrintDefaults_SectionPrintDefaultID",
                        column: x => x.SectionPrintDefaultID,
                        principalTable: "SectionPrintDefaults",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // The join table is created before Instruments.SectionID is dropped, so the existing
            // links can still be read and copied into it. A link goes with its section or its
            // instrument.
            migrationBuilder.CreateTable(
                name: "SectionInstruments",
                columns: table => new
                {
                    SectionID = table.Column<Guid>(type: "TEXT", nullable: false),
                    InstrumentID = table.Column<Guid>(type: "TEXT", nullable: false),
                    IsBuiltIn = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SectionInstruments", x => new { x.SectionID, x.InstrumentID });
                    table.ForeignKey(
                        name: "FK_SectionInstruments_Instruments_InstrumentID",
                        column: x => x.InstrumentID,
                        principalTable: "Instruments",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_SectionInstruments_Sections_SectionID",
                        column: x => x.SectionID,
                        principalTable: "Sections",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each instrument with a section yields one link row, marked not built-in. For
            // example, instrument A with SectionID S becomes (S, A, 0), while instruments whose
            // SectionID is NULL produce no row at all.
            migrationBuilder.Sql("INSERT INTO SectionInstruments (SectionID, InstrumentID, IsBuiltIn) SELECT SectionID, ID, 0 FROM Instruments WHERE SectionID IS NOT NULL;");

            // The key and index depend on SectionID, so both go before the column does. All three
            // drops come after the copy above; doing them first would lose every section link.
            migrationBuilder.DropForeignKey("FK_Instruments_Sections_SectionID", "Instruments", null);
            migrationBuilder.DropIndex("IX_Instruments_SectionID", "Instruments", null);
            migrationBuilder.DropColumn("SectionID", "Instruments", null);

            // Localized names for an ensemble, one row per name. Culture is limited to two
            // characters, as in the seeded values such as en or fr.
            migrationBuilder.CreateTable(
                name: "EnsembleNames",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    EnsembleID = table.Column<Guid>(type: "TEXT", nullable: false),
                    Culture = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Deleting an ensemble removes all its names through the Cascade key.
                    table.PrimaryKey("PK_EnsembleNames", x => x.ID);
                    table.ForeignKey(
                        name: "FK_EnsembleNames_Ensembles_EnsembleID",
                        column: x => x.EnsembleID,
                        principalTable: "Ensembles",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // Most settings here are NOT NULL with no defaults, so an insert has to supply every
            // column. The unique index on EnsembleID created below allows at most one profile per
            // ensemble.
            migrationBuilder.CreateTable(
                name: "FileNamingProfiles",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", nullable: false),
                    EnsembleID = table.Column<Guid>(type: "TEXT", nullable: false),
                    CombinedPartNameStyle = table.Column<int>(type: "INTEGER", nullable: false),
                    CombinedPartsSkipNumbers = table.Column<bool>(type: "INTEGER", nullable: false),
                    DoublingText = table.Column<string>(type: "TEXT", nullable: false),
                    FileNameStyle = table.Column<int>(type: "INTEGER", nullable: false),
                    FileNameTemplate = table.Column<string>(type: "TEXT", nullable: false),
                    FileNameTemplateNeedsReview = table.Column<bool>(type: "INTEGER", nullable: false),
                    InstrumentAndNumberSeparator = table.Column<string>(type: "TEXT", nullable: false),
                    NameSubNumberSeparator = table.Column<string>(type: "TEXT", nullable: false),
                    NameSubNumberStyle = table.Column<int>(type: "INTEGER", nullable: false),
                    OverdubAbbreviation = table.Column<string>(type: "TEXT", nullable: false),
                    PlayerWithinOrchestraNumberStartNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    PlayerWithinOrchestraNumberStyle = table.Column<int>(type: "INTEGER", nullable: false),
                    PlayerWithinSectionNumberStyle = table.Column<int>(type: "INTEGER", nullable: false),
                    SectionNumberStyle = table.Column<int>(type: "INTEGER", nullable: false),
                    SubNumberInPartName = table.Column<bool>(type: "INTEGER", nullable: false),
                    SubNumberOverdubs = table.Column<bool>(type: "INTEGER", nullable: false),
                    SubNumberSeparator = table.Column<string>(type: "TEXT", nullable: false),
                    SubNumberStyle = table.Column<int>(type: "INTEGER", nullable: false),
                    UseRomanPartNumbers = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The profile is deleted together with its ensemble.
                    table.PrimaryKey("PK_FileNamingProfiles", x => x.ID);
                    table.ForeignKey(
                        name: "FK_FileNamingProfiles_Ensembles_EnsembleID",
                        column: x => x.EnsembleID,
                        principalTable: "Ensembles",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // Schemes belong to an ensemble and are deleted with it. The filtered unique index
            // below allows any number of non-default schemes per ensemble but at most one with
            // IsDefault set.
            migrationBuilder.CreateTable(
                name: "InstrumentationParsingSchemes",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", nullable: false),
                    EnsembleID = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    IsBuiltIn = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    PrimarySeparators = table.Column<string>(type: "TEXT", nullable: false),
                    SecondarySeparators = table.Column<string>(type: "TEXT", nullable: false),
                    TertiarySeparators = table.Column<string>(type: "TEXT", nullable: false),
                    LeftBrackets = table.Column<string>(type: "TEXT", nullable: false),
                    RightBrackets = table.Column<string>(type: "TEXT", nullable: false),
                    UsesSeparatorSettings = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Segments are created after this table because their SchemeID key points
                    // here.
                    table.PrimaryKey("PK_InstrumentationParsingSchemes", x => x.ID);
                    table.ForeignKey(
                        name: "FK_InstrumentationParsingSchemes_Ensembles_EnsembleID",
                        column: x => x.EnsembleID,
                        principalTable: "Ensembles",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // The sub-number styles and separators are nullable, whereas the name, prefix, suffix
            // and number style are required.
            migrationBuilder.CreateTable(
                name: "SectionNamingGroups",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", nullable: false),
                    EnsembleID = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Prefix = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Suffix = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    NumberStyle = table.Column<int>(type: "INTEGER", nullable: false),
                    DisplayIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    SubNumberStyle = table.Column<int>(type: "INTEGER", nullable: true),
                    SubNumberSeparator = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    NameSubNumberStyle = table.Column<int>(type: "INTEGER", nullable: true),
                    NameSubNumberSeparator = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true)
                },
                constraints: table =>
                {
                    // Deleting an ensemble cascades to its naming groups. A group that sections
                    // still reference is held back by the Restrict key added on Sections at the
                    // end of Up.
                    table.PrimaryKey("PK_SectionNamingGroups", x => x.ID);
                    table.ForeignKey(
                        name: "FK_SectionNamingGroups_Ensembles_EnsembleID",
                        column: x => x.EnsembleID,
                        principalTable: "Ensembles",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // The ordered pieces of one parsing scheme. The unique index on (SchemeID, Order)
            // created below forbids two segments of the same scheme from sharing an Order value.
            migrationBuilder.CreateTable(
                name: "InstrumentationParsingSegments",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", nullable: false),
                    SchemeID = table.Column<Guid>(type: "TEXT", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Locator = table.Column<string>(type: "TEXT", nullable: false),
                    Options = table.Column<string>(type: "TEXT", nullable: true),
                    Targets = table.Column<string>(type: "TEXT", nullable: false),
                    DoublingStyle = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InstrumentationParsingSegments", x => x.ID);
                    table.ForeignKey(
                        name: "FK_InstrumentationParsingSegments_InstrumentationParsingSchemes_SchemeID",
                        column: x => x.SchemeID,
                        principalTable: "InstrumentationParsingSchemes",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // The ensemble row is inserted before its names, because EnsembleNames rows carry a
            // foreign key to it. It is built-in, first in display order, and has no shorthand.
            migrationBuilder.InsertData("Ensembles",
                ["ID", "DisplayIndex", "IsBuiltIn", "ShorthandKey", "ShorthandMatches"],
                new object[] { new Guid("5d0f3c2a-8a51-4f8e-9c1b-7a4e2f6b9d10"), 0, true, null, null });
            // Five names for the seeded ensemble, one per culture, each flagged IsDefault. No
            // index here enforces a single default per ensemble or per culture.
            migrationBuilder.InsertData("EnsembleNames",
                ["ID", "Culture", "EnsembleID", "IsDefault", "Name"],
                new object[,]
                {
                    { new Guid("c3a1f0b2-5e44-4c1a-8f0e-2b7d9a6c1e01"), "en", new Guid("5d0f3c2a-8a51-4f8e-9c1b-7a4e2f6b9d10"), true, "Symphony Orchestra" },
                    { new Guid("c3a1f0b2-5e44-4c1a-8f0e-2b7d9a6c1e02"), "fr", new Guid("5d0f3c2a-8a51-4f8e-9c1b-7a4e2f6b9d10"), true, "Orchestre symphonique" },
                    { new Guid("c3a1f0b2-5e44-4c1a-8f0e-2b7d9a6c1e03"), "pl", new Guid("5d0f3c2a-8a51-4f8e-9c1b-7a4e2f6b9d10"), true, "Orkiestra symfoniczna" },
                    { new Guid("c3a1f0b2-5e44-4c1a-8f0e-2b7d9a6c1e04"), "sv", new Guid("5d0f3c2a-8a51-4f8e-9c1b-7a4e2f6b9d10"), true, "Symfoniorkester" },
                    { new Guid("c3a1f0b2-5e44-4c1a-8f0e-2b7d9a6c1e05"), "fi", new Guid("5d0f3c2a-8a51-4f8e-9c1b-7a4e2f6b9d10"), true, "Sinfoniaorkesteri" }
                });

            // The index is unique only where Role is not 0. Any number of sections in one ensemble
            // can keep Role 0, but two sections with Role 3 in the same ensemble would be
            // rejected. That is why the role update above must leave no duplicates.
            migrationBuilder.CreateIndex("IX_Sections_EnsembleID_Role", "Sections", ["EnsembleID", "Role"], null, true, "\"Role\" <> 0");
            migrationBuilder.CreateIndex("IX_Sections_SectionNamingGroupID", "Sections", "SectionNamingGroupID");
            migrationBuilder.CreateIndex("IX_QuickInstrumentations_EnsembleID", "QuickInstrumentations", "EnsembleID");
            migrationBuilder.CreateIndex("IX_EnsembleNames_EnsembleID", "EnsembleNames", "EnsembleID");
            // Because it is unique, a second FileNamingProfiles row for an ensemble that already
            // has one fails.
            migrationBuilder.CreateIndex("IX_FileNamingProfiles_EnsembleID", "FileNamingProfiles", "EnsembleID", null, true);
            // The filter limits uniqueness to default schemes. Two schemes with IsDefault = 1 for
            // one ensemble conflict, while a default plus any number of non-default schemes is
            // accepted.
            migrationBuilder.CreateIndex("IX_InstrumentationParsingSchemes_EnsembleID_Default", "InstrumentationParsingSchemes", "EnsembleID", null, true, "IsDefault = 1");
            // Unique per scheme, so Order values must be distinct within a scheme; different
            // schemes may reuse the same numbers.
            migrationBuilder.CreateIndex("IX_InstrumentationParsingSegments_SchemeID_Order", "InstrumentationParsingSegments", ["SchemeID", "Order"], null, true);
            migrationBuilder.CreateIndex("IX_PartPrintOverrides_InstrumentID", "PartPrintOverrides", "InstrumentID");
            migrationBuilder.CreateIndex("IX_PartPrintOverrides_PaperID", "PartPrintOverrides", "PaperID");
            migrationBuilder.CreateIndex("IX_PartPrintOverrides_SectionPrintDefaultID", "PartPrintOverrides", "SectionPrintDefaultID");
            // The (SectionID, InstrumentID) key already covers lookups by section, so only
            // InstrumentID gets its own index.
            migrationBuilder.CreateIndex("IX_SectionInstruments_InstrumentID", "SectionInstruments", "InstrumentID");
            migrationBuilder.CreateIndex("IX_SectionNamingGroups_EnsembleID", "SectionNamingGroups", "EnsembleID");

            // The arguments after "ID" are the update rule and then the delete rule. Deleting an
            // ensemble deletes its quick instrumentations.
            migrationBuilder.AddForeignKey("FK_QuickInstrumentations_Ensembles_EnsembleID", "QuickInstrumentations", "EnsembleID", "Ensembles", null, null, "ID", ReferentialAction.NoAction, ReferentialAction.Cascade);
            // Restrict means an ensemble that still has sections cannot be deleted. This differs
            // from the cascading tables above, so sections have to be moved or removed first.
            migrationBuilder.AddForeignKey("FK_Sections_Ensembles_EnsembleID", "Sections", "EnsembleID", "Ensembles", null, null, "ID", ReferentialAction.NoAction, ReferentialAction.Restrict);
            // A naming group cannot be deleted while any section still points at it. Sections
            // whose SectionNamingGroupID is NULL do not count.
            migrationBuilder.AddForeignKey("FK_Sections_SectionNamingGroups_SectionNamingGroupID", "Sections", "SectionNamingGroupID", "SectionNamingGroups", null, null, "ID", ReferentialAction.NoAction, ReferentialAction.Restrict);

            // Runs after every column change above, so it sees the final CanvasObjects shape. The
            // factor is passed as text with decimal points, which makes it a real division of
            // about 1.333; written as 4 / 3, SQLite would do integer division and give 1.
            ScaleCanvasLengths(migrationBuilder, "4.0 / 3.0");
        }

        #endregion
    }
}
