/*
 * Creates the schema that the later migrations start from: families, sections and instruments with
 * their names and abbreviations, papers with their print configurations and section print
 * defaults, settings, file name components, quick instrumentations and the canvas templates and
 * objects. Each instrument still belongs to one section here, a link that Rallezo30 moves into
 * SectionInstruments.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace rallezo.Domain.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260820000000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Tables are created principals first: a table is created only after every table its
            // foreign keys point at, so CanvasTemplateTypes, Families, FileNameComponents, Papers,
            // QuickInstrumentations and Settings, which reference nothing, come before the tables
            // that point at them.
            migrationBuilder.CreateTable(
                name: "CanvasTemplateTypes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // This table, CanvasTemplates and CanvasObjects key on a column named Id,
                    // while every other table here uses ID; a foreign key's principalColumn must
                    // spell the name exactly as its target table does.
                    table.PrimaryKey("PK_CanvasTemplateTypes", x => x.Id);
                });

            // DisplayIndex is a plain integer with no unique index, so nothing in the schema stops
            // two families from sharing a position.
            migrationBuilder.CreateTable(
                name: "Families",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    DisplayIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Deleting a family cascades through three foreign keys declared below: its
                    // FamilyNames, its Sections, and its Instruments, the last both directly and
                    // again through the sections it owns.
                    table.PrimaryKey("PK_Families", x => x.ID);
                });

            // Guid columns use the TEXT type and booleans such as InUse and IsPunctuation use
            // INTEGER, the same mapping every table in this migration follows.
            migrationBuilder.CreateTable(
                name: "FileNameComponents",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    DisplayIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    DisplayText = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    InUse = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsPunctuation = table.Column<bool>(type: "INTEGER", nullable: false),
                    Token = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // No other table points at FileNameComponents, so deleting its rows affects no
                    // other table.
                    table.PrimaryKey("PK_FileNameComponents", x => x.ID);
                });

            // Booklet, DoubleLong, DoubleShort, Single and TwoUp are five separate INTEGER
            // columns, so the schema allows any mix of them on one paper; PaperKind and PaperType
            // are plain integers with no check on their range.
            migrationBuilder.CreateTable(
                name: "Papers",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    Booklet = table.Column<bool>(type: "INTEGER", nullable: false),
                    DoubleLong = table.Column<bool>(type: "INTEGER", nullable: false),
                    DoubleShort = table.Column<bool>(type: "INTEGER", nullable: false),
                    HeightMm = table.Column<double>(type: "REAL", nullable: false),
                    IsCustom = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    PaperKind = table.Column<int>(type: "INTEGER", nullable: false),
                    PaperType = table.Column<int>(type: "INTEGER", nullable: false),
                    Single = table.Column<bool>(type: "INTEGER", nullable: false),
                    TwoUp = table.Column<bool>(type: "INTEGER", nullable: false),
                    WidthMm = table.Column<double>(type: "REAL", nullable: false)
                },
                constraints: table =>
                {
                    // Papers is the principal of two foreign keys, from PrintConfigurations and
                    // from SectionPrintDefaults; both cascade, so deleting a paper deletes its
                    // print configurations and every section print default that names it.
                    table.PrimaryKey("PK_Papers", x => x.ID);
                });

            // DisplayNames is the only optional text here; DisplayName, Icon and Instrumentation
            // must all be present, and Icon is declared with a maximum length of eight.
            migrationBuilder.CreateTable(
                name: "QuickInstrumentations",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    DisplayIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    DisplayNames = table.Column<string>(type: "TEXT", nullable: true),
                    Icon = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    InUse = table.Column<bool>(type: "INTEGER", nullable: false),
                    Instrumentation = table.Column<string>(type: "TEXT", nullable: false),
                    IsEditable = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsMandatory = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // QuickInstrumentations has no foreign keys in either direction, so the
                    // database does not tie its Instrumentation text to any instrument or section
                    // row.
                    table.PrimaryKey("PK_QuickInstrumentations", x => x.ID);
                });

            // Settings is keyed by its Name text rather than a Guid, so each name holds only one
            // row and inserting a second row with the same name fails; Data has no declared
            // length, and Type is declared at most twenty characters.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Name = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Data = table.Column<string>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false)
                },
                constraints: table =>
                {
                    // As the primary key, Name cannot be null and needs no separate index.
                    table.PrimaryKey("PK_Settings", x => x.Name);
                });

            // CanvasTemplates is created after CanvasTemplateTypes because its TemplateTypeID
            // foreign key references that table; TemplateTypeID is nullable, so a template may
            // have no type at all.
            migrationBuilder.CreateTable(
                name: "CanvasTemplates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TemplateTypeID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: true),
                    CanAddRemoveObjects = table.Column<bool>(type: "INTEGER", nullable: false),
                    DisplayIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    IsEditable = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsInUse = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsMandatory = table.Column<bool>(type: "INTEGER", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The Type integer and the TemplateTypeID link are separate columns, and the
                    // schema does not require them to agree.
                    table.PrimaryKey("PK_CanvasTemplates", x => x.Id);
                    // No onDelete is given here, unlike the Families, Sections, Papers and
                    // Instruments links, so removing a template type does not cascade to the
                    // templates that refer to it.
                    table.ForeignKey(
                        name: "FK_CanvasTemplates_CanvasTemplateTypes_TemplateTypeID",
                        column: x => x.TemplateTypeID,
                        principalTable: "CanvasTemplateTypes",
                        principalColumn: "Id");
                });

            // Culture is declared at most two characters; a family can have many name rows, and
            // nothing in the schema limits how many per culture are marked IsDefault or IsPlural.
            migrationBuilder.CreateTable(
                name: "FamilyNames",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    FamilyID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    Culture = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsPlural = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FamilyNames", x => x.ID);
                    // The FamilyID index created further down backs this foreign key, so finding
                    // or cascading a family's names need not scan the whole table.
                    table.ForeignKey(
                        name: "FK_FamilyNames_Families_FamilyID",
                        column: x => x.FamilyID,
                        principalTable: "Families",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // Sections must come after Families, since its required FamilyID references that
            // table; Instruments, the section name and abbreviation tables and
            // SectionPrintDefaults all come later because they reference Sections.
            migrationBuilder.CreateTable(
                name: "Sections",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    FamilyID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    LegacyName = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    SectionDisplayIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    SectionWithinOrchestraIndex = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sections", x => x.ID);
                    // Cascade here means deleting a family also deletes its sections, which in
                    // turn cascades to their names, abbreviations, print defaults and instruments.
                    table.ForeignKey(
                        name: "FK_Sections_Families_FamilyID",
                        column: x => x.FamilyID,
                        principalTable: "Families",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // DevModeArray and MacArchivedPrintInfo are optional BLOB columns; the two printer
            // names and the driver version are optional texts declared at most fifty characters.
            migrationBuilder.CreateTable(
                name: "PrintConfigurations",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    PaperID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    Alignment = table.Column<int>(type: "INTEGER", nullable: false),
                    DevModeArray = table.Column<byte[]>(type: "BLOB", nullable: true),
                    EnableTwoUpShrinkCompensation = table.Column<bool>(type: "INTEGER", nullable: false),
                    ImpositionMode = table.Column<int>(type: "INTEGER", nullable: false),
                    MacArchivedPrintInfo = table.Column<byte[]>(type: "BLOB", nullable: true),
                    MultiPrinterModePrinterName = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    PrintType = table.Column<int>(type: "INTEGER", nullable: false),
                    PrintableAreaCompensationMode = table.Column<int>(type: "INTEGER", nullable: false),
                    PrintableAreaMode = table.Column<int>(type: "INTEGER", nullable: false),
                    ScaleMode = table.Column<int>(type: "INTEGER", nullable: false),
                    SinglePrinterModeDriverVersion = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    SinglePrinterModePrinterName = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrintConfigurations", x => x.ID);
                    // Each print configuration needs a paper and is deleted with it through this
                    // cascade; since PaperID has no unique index, a paper may have any number of
                    // configurations.
                    table.ForeignKey(
                        name: "FK_PrintConfigurations_Papers_PaperID",
                        column: x => x.PaperID,
                        principalTable: "Papers",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // CanvasObjects holds every kind of canvas object in one table, told apart by the
            // Discriminator text; the columns from HeightMm down are nullable because each applies
            // only to some kinds, while the placement columns above them are required for every
            // row.
            migrationBuilder.CreateTable(
                name: "CanvasObjects",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TemplateID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: true),
                    Discriminator = table.Column<string>(type: "TEXT", maxLength: 34, nullable: false),
                    FileScope = table.Column<int>(type: "INTEGER", nullable: false),
                    IsButtonDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    PagesToAddTo = table.Column<int>(type: "INTEGER", nullable: false),
                    PositionAnchor = table.Column<int>(type: "INTEGER", nullable: false),
                    RelativeXMm = table.Column<double>(type: "REAL", nullable: false),
                    RelativeYMm = table.Column<double>(type: "REAL", nullable: false),
                    HeightMm = table.Column<double>(type: "REAL", nullable: true),
                    WidthMm = table.Column<double>(type: "REAL", nullable: true),
                    ImageContentType = table.Column<string>(type: "TEXT", nullable: true),
                    ImageData = table.Column<byte[]>(type: "BLOB", nullable: true),
                    ImageFileName = table.Column<string>(type: "TEXT", nullable: true),
                    FillHexColor = table.Column<string>(type: "TEXT", nullable: true),
                    StrokeHexColor = table.Column<string>(type: "TEXT", nullable: true),
                    StrokeWidth = table.Column<float>(type: "REAL", nullable: true),
                    Font = table.Column<string>(type: "TEXT", nullable: true),
                    FontHexColor = table.Column<string>(type: "TEXT", nullable: true),
                    FontSize = table.Column<double>(type: "REAL", nullable: true),
                    IsBold = table.Column<bool>(type: "INTEGER", nullable: true),
                    IsItalic = table.Column<bool>(type: "INTEGER", nullable: true),
                    TextAlignment = table.Column<int>(type: "INTEGER", nullable: true),
                    FractionBarDisplayType = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeskNumber = table.Column<bool>(type: "INTEGER", nullable: true),
                    TotalStyle = table.Column<int>(type: "INTEGER", nullable: true),
                    Text = table.Column<string>(type: "TEXT", nullable: true),
                    TextTemplate = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CanvasObjects", x => x.Id);
                    // TemplateID is nullable and has no delete action, so an object can exist
                    // without a template, and deleting a template does not remove its objects
                    // through this key.
                    table.ForeignKey(
                        name: "FK_CanvasObjects_CanvasTemplates_TemplateID",
                        column: x => x.TemplateID,
                        principalTable: "CanvasTemplates",
                        principalColumn: "Id");
                });

            // Instruments carries two required foreign keys, FamilyID and SectionID, both
            // cascading, and the schema does not check that an instrument's family is the family
            // of its section.
            migrationBuilder.CreateTable(
                name: "Instruments",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    FamilyID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    SectionID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    DisplayIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    UIC = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Instruments", x => x.ID);
                    // Because Sections itself cascades from Families, deleting a family reaches an
                    // instrument along two paths, directly here and through its section below.
                    table.ForeignKey(
                        name: "FK_Instruments_Families_FamilyID",
                        column: x => x.FamilyID,
                        principalTable: "Families",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a section deletes all its instruments, and with them their names
                    // and abbreviations through the cascades on those tables.
                    table.ForeignKey(
                        name: "FK_Instruments_Sections_SectionID",
                        column: x => x.SectionID,
                        principalTable: "Sections",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // Abbreviation rows have no IsPlural flag, unlike the name tables; otherwise their
            // shape, a two-character culture with an IsDefault flag, matches SectionNames.
            migrationBuilder.CreateTable(
                name: "SectionAbbreviations",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    SectionID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    Culture = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SectionAbbreviations", x => x.ID);
                    table.ForeignKey(
                        name: "FK_SectionAbbreviations_Sections_SectionID",
                        column: x => x.SectionID,
                        principalTable: "Sections",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // SectionNames repeats the FamilyNames shape for sections: one row per name, with any
            // number of rows per section and culture.
            migrationBuilder.CreateTable(
                name: "SectionNames",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    SectionID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    Culture = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsPlural = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SectionNames", x => x.ID);
                    table.ForeignKey(
                        name: "FK_SectionNames_Sections_SectionID",
                        column: x => x.SectionID,
                        principalTable: "Sections",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // SectionPrintDefaults links one paper with one section, both required and both
            // cascading, so a row goes when either side is deleted; no unique index covers the
            // pair, so the schema allows several rows for the same paper and section.
            migrationBuilder.CreateTable(
                name: "SectionPrintDefaults",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    PaperID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    SectionID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    DefaultNumCopies = table.Column<int>(type: "INTEGER", nullable: false),
                    DefaultPrintPartNumbers = table.Column<bool>(type: "INTEGER", nullable: false),
                    DefaultPrintType = table.Column<int>(type: "INTEGER", nullable: false),
                    DeskNumberPrefix = table.Column<string>(type: "TEXT", nullable: true),
                    DisplayNames = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SectionPrintDefaults", x => x.ID);
                    table.ForeignKey(
                        name: "FK_SectionPrintDefaults_Papers_PaperID",
                        column: x => x.PaperID,
                        principalTable: "Papers",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                    // This second foreign key is why the table is created after both Papers and
                    // Sections, and why Down drops it before either.
                    table.ForeignKey(
                        name: "FK_SectionPrintDefaults_Sections_SectionID",
                        column: x => x.SectionID,
                        principalTable: "Sections",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // InstrumentAbbreviations and InstrumentNames come last among the tables because they
            // reference Instruments, the last principal to be created.
            migrationBuilder.CreateTable(
                name: "InstrumentAbbreviations",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    InstrumentID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    Culture = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InstrumentAbbreviations", x => x.ID);
                    table.ForeignKey(
                        name: "FK_InstrumentAbbreviations_Instruments_InstrumentID",
                        column: x => x.InstrumentID,
                        principalTable: "Instruments",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // Name rows differ from abbreviation rows only by the IsPlural flag; both cascade from
            // Instruments, so an instrument's name rows are deleted with it.
            migrationBuilder.CreateTable(
                name: "InstrumentNames",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    InstrumentID = table.Column<Guid>(type: "TEXT", maxLength: 50, nullable: false),
                    Culture = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsPlural = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InstrumentNames", x => x.ID);
                    table.ForeignKey(
                        name: "FK_InstrumentNames_Instruments_InstrumentID",
                        column: x => x.InstrumentID,
                        principalTable: "Instruments",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // Every foreign key column gets its own non-unique index, created once all the tables
            // exist; none of these indexes makes its column unique.
            migrationBuilder.CreateIndex(
                name: "IX_CanvasObjects_TemplateID",
                table: "CanvasObjects",
                column: "TemplateID");

            migrationBuilder.CreateIndex(
                name: "IX_CanvasTemplates_TemplateTypeID",
                table: "CanvasTemplates",
                column: "TemplateTypeID");

            migrationBuilder.CreateIndex(
                name: "IX_FamilyNames_FamilyID",
                table: "FamilyNames",
                column: "FamilyID");

            migrationBuilder.CreateIndex(
                name: "IX_InstrumentAbbreviations_InstrumentID",
                table: "InstrumentAbbreviations",
                column: "InstrumentID");

            migrationBuilder.CreateIndex(
                name: "IX_InstrumentNames_InstrumentID",
                table: "InstrumentNames",
                column: "InstrumentID");

            // Instruments gets two indexes, one per foreign key, so both the family cascade and
            // the section cascade can find their instruments by index.
            migrationBuilder.CreateIndex(
                name: "IX_Instruments_FamilyID",
                table: "Instruments",
                column: "FamilyID");

            migrationBuilder.CreateIndex(
                name: "IX_Instruments_SectionID",
                table: "Instruments",
                column: "SectionID");

            migrationBuilder.CreateIndex(
                name: "IX_PrintConfigurations_PaperID",
                table: "PrintConfigurations",
                column: "PaperID");

            migrationBuilder.CreateIndex(
                name: "IX_SectionAbbreviations_SectionID",
                table: "SectionAbbreviations",
                column: "SectionID");

            migrationBuilder.CreateIndex(
                name: "IX_SectionNames_SectionID",
                table: "SectionNames",
                column: "SectionID");

            // SectionPrintDefaults is likewise indexed separately on PaperID and on SectionID;
            // there is no combined index on the pair.
            migrationBuilder.CreateIndex(
                name: "IX_SectionPrintDefaults_PaperID",
                table: "SectionPrintDefaults",
                column: "PaperID");

            migrationBuilder.CreateIndex(
                name: "IX_SectionPrintDefaults_SectionID",
                table: "SectionPrintDefaults",
                column: "SectionID");

            // Sections is indexed on FamilyID only; SectionDisplayIndex and
            // SectionWithinOrchestraIndex have no index.
            migrationBuilder.CreateIndex(
                name: "IX_Sections_FamilyID",
                table: "Sections",
                column: "FamilyID");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops tables in exactly the reverse of the order Up creates them, so each
            // dependent table goes before the tables it references and no drop leaves a foreign
            // key pointing at a missing table; every row goes with its table.
            migrationBuilder.DropTable(
                name: "InstrumentNames");

            migrationBuilder.DropTable(
                name: "InstrumentAbbreviations");

            migrationBuilder.DropTable(
                name: "SectionPrintDefaults");

            migrationBuilder.DropTable(
                name: "SectionNames");

            migrationBuilder.DropTable(
                name: "SectionAbbreviations");

            // Instruments can be dropped only now, after its names and abbreviations, which
            // reference it.
            migrationBuilder.DropTable(
                name: "Instruments");

            migrationBuilder.DropTable(
                name: "CanvasObjects");

            // PrintConfigurations goes before Papers, just as SectionPrintDefaults went before
            // both Papers and Sections, following their foreign keys.
            migrationBuilder.DropTable(
                name: "PrintConfigurations");

            // Sections goes after Instruments and its abbreviations, names and print defaults, all
            // of which reference it, and before Families, which it references.
            migrationBuilder.DropTable(
                name: "Sections");

            migrationBuilder.DropTable(
                name: "FamilyNames");

            // CanvasTemplates is dropped after CanvasObjects and before CanvasTemplateTypes,
            // following the two non-cascading keys between them.
            migrationBuilder.DropTable(
                name: "CanvasTemplates");

            // Settings, QuickInstrumentations and FileNameComponents reference no table and none
            // references them, so their place in this sequence could change freely.
            migrationBuilder.DropTable(
                name: "Settings");

            migrationBuilder.DropTable(
                name: "QuickInstrumentations");

            migrationBuilder.DropTable(
                name: "Papers");

            migrationBuilder.DropTable(
                name: "FileNameComponents");

            // Families goes after FamilyNames, Sections and Instruments, the three tables whose
            // foreign keys point at it.
            migrationBuilder.DropTable(
                name: "Families");

            // CanvasTemplateTypes is dropped last, once CanvasTemplates, its only dependent, is
            // gone; after this step none of the tables Up created remains.
            migrationBuilder.DropTable(
                name: "CanvasTemplateTypes");
        }
    }
}
