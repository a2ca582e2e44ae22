/*
 * Records the database model of ApplicationDbContext as an EF Core ModelSnapshot: every entity
 * type, its columns with SQLite storage types (TEXT, INTEGER, REAL, BLOB), keys, indexes, a
 * table-per-hierarchy canvas object tree and the foreign keys between tables. Everything goes
 * through one ModelBuilder, in a fixed order: each entity's scalar properties and keys first, then
 * the derived canvas types attached to their base, then the relationships, and last the collection
 * navigations on the principal side. That order matters because later steps refer to entity types,
 * foreign key properties and relationships created by earlier ones. Disabling warning 1591 keeps
 * the compiler from asking for XML documentation on these public members.
 */
#pragma warning disable 1591

using System;
using Microsoft.EntityFrameworkCore;

namespace rallezo.Domain.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::rallezo.Domain.ApplicationDbContext))]
    partial class ApplicationDbContextModelSnapshot : global::Microsoft.EntityFrameworkCore.Infrastructure.ModelSnapshot
    {
        /// <summary>
        /// EF Core calls this when the snapshot's Model is first read. The migrations tooling
        /// compares the model built here with the one built from ApplicationDbContext's
        /// configuration, and the differences become the operations of the next migration. Any hand
        /// edit here therefore changes what the next migration adds, alters or drops, not the live
        /// database. Warnings 612 and 618 are suppressed because the builder calls may touch
        /// members marked obsolete.
        /// </summary>
        protected override void BuildModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Only records which EF Core release wrote the model; it creates no table or column.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.1");

            // Entity types are named by string rather than by CLR type, so the model can be built
            // without loading the entity classes; each property's .NET type comes from its generic
            // argument.
            modelBuilder.Entity("rallezo.Domain.Entities.AppliedDataMigration", b =>
                {
                    // This string key has no ValueGeneratedOnAdd, so the caller must supply the Id
                    // before insert; two rows with the same Id break the primary key.
                    b.Property<string>("Id")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationVersion")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    // DateTime values are stored as TEXT, since SQLite has no separate date type;
                    // ordering and comparisons in SQL then work on the stored text.
                    b.Property<DateTime>("AppliedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("AppliedDataMigrations");
                });

            // Root of a table-per-hierarchy tree: CanvasObject and all of its derived types share
            // the single CanvasObjects table, and the Discriminator column tells which type each
            // row is.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.CanvasObject", b =>
                {
                    // ValueGeneratedOnAdd on a Guid key lets EF Core create the value on the
                    // client when an entity is added with Guid.Empty; the Guid is stored as TEXT.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Filled by EF Core with one of the HasValue strings set below for each type
                    // in the hierarchy, so a row written as an ImageCanvasObject reads back as an
                    // ImageCanvasObject.
                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("TEXT");

                    b.Property<int>("FileScope")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsButtonDefault")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PagesToAddTo")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PositionAnchor")
                        .HasColumnType("INTEGER");

                    b.Property<double>("RelativeXMm")
                        .HasColumnType("REAL");

                    b.Property<double>("RelativeYMm")
                        .HasColumnType("REAL");

                    // Nullable foreign key to CanvasTemplates, so a canvas object can exist with
                    // no template. The column is named TemplateID while the property stays
                    // TemplateId; code and queries must use each name where it applies.
                    b.Property<Guid?>("TemplateId")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("TemplateID");

                    b.HasKey("Id");

                    // Non-unique index backing the foreign key, so finding all objects of one
                    // template avoids a full table scan.
                    b.HasIndex("TemplateId");

                    b.ToTable("CanvasObjects");

                    // Rows saved as the base type itself carry "CanvasObject" in the Discriminator
                    // column.
                    b.HasDiscriminator().HasValue("CanvasObject");

                    // Table-per-hierarchy: derived types below add columns to CanvasObjects rather
                    // than getting their own tables.
                    b.UseTphMappingStrategy();
                });

            // Its Id column keeps the property name "Id", unlike most tables below, which rename
            // it to "ID".
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.CanvasTemplate", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<bool>("CanAddRemoveObjects")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DisplayIndex")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsEditable")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsInUse")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsMandatory")
                        .HasColumnType("INTEGER");

                    // Optional link to a CanvasTemplateType through column TemplateTypeID; the
                    // relationship is set up later in BuildModel.
                    b.Property<Guid?>("TemplateTypeId")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("TemplateTypeID");

                    b.Property<int>("Type")
                        .HasColumnType("INTEGER");

                    // The primary key is a Guid stored as TEXT, so its order is text order, not
                    // the order in which rows were added.
                    b.HasKey("Id");

                    b.HasIndex("TemplateTypeId");

                    b.ToTable("CanvasTemplates");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.CanvasTemplateType", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("CanvasTemplateTypes");
                });

            // The top of the Family → Section → Instrument chain; deleting a Family cascades
            // through the relationships set up later.
            modelBuilder.Entity("rallezo.Domain.Entities.Family", b =>
                {
                    // Property Id maps to column "ID"; the same rename is used by every table from
                    // here on. SQLite does not enforce length limits on TEXT columns, so
                    // HasMaxLength here and elsewhere is model metadata, not a database check.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<int>("DisplayIndex")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Families");
                });

            // Per-culture name rows of a Family; a Family has as many of these as it has names.
            modelBuilder.Entity("rallezo.Domain.Entities.FamilyName", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    // Required, with a model limit of 2 characters.
                    b.Property<string>("Culture")
                        .IsRequired()
                        .HasMaxLength(2)
                        .HasColumnType("TEXT");

                    // Required foreign key: a FamilyName cannot be saved without a matching
                    // Families row, and it is removed with that row.
                    b.Property<Guid>("FamilyId")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("FamilyID");

                    b.Property<bool>("IsDefault")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsPlural")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("FamilyId");

                    b.ToTable("FamilyNames");
                });

            // A stand-alone table: no relationship below points to or from FileNameComponents.
            modelBuilder.Entity("rallezo.Domain.Entities.FileNameComponent", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<int>("DisplayIndex")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DisplayText")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<bool>("InUse")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsPunctuation")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Token")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("FileNameComponents");
                });

            // Each Instrument references both a Family and a Section through required foreign
            // keys, and either deletion removes the Instrument.
            modelBuilder.Entity("rallezo.Domain.Entities.Instrument", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<int>("DisplayIndex")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("FamilyId")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("FamilyID");

                    b.Property<Guid>("SectionId")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("SectionID");

                    b.Property<int>("UIC")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // One index per foreign key, so lookups by Family and lookups by Section each
                    // have their own index.
                    b.HasIndex("FamilyId");

                    b.HasIndex("SectionId");

                    b.ToTable("Instruments");
                });

            // Same shape as InstrumentName without IsPlural; rows hang off one Instrument through
            // InstrumentID.
            modelBuilder.Entity("rallezo.Domain.Entities.InstrumentAbbreviation", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<string>("Culture")
                        .IsRequired()
                        .HasMaxLength(2)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("InstrumentId")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("InstrumentID");

                    b.Property<bool>("IsDefault")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("InstrumentId");

                    b.ToTable("InstrumentAbbreviations");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.InstrumentName", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<string>("Culture")
                        .IsRequired()
                        .HasMaxLength(2)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("InstrumentId")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("InstrumentID");

                    b.Property<bool>("IsDefault")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsPlural")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("InstrumentId");

                    b.ToTable("InstrumentNames");
                });

            // Mapped to the table "Papers", not to a table named after the entity; raw SQL must
            // use that table name.
            modelBuilder.Entity("rallezo.Domain.Entities.PaperUse", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<bool>("Booklet")
                        .HasColumnType("INTEGER");

                    // Nullable string under a unique index. SQLite treats NULLs as distinct in
                    // unique indexes, so any number of rows may leave it null, while two rows with
                    // the same non-null key are rejected on insert or update.
                    b.Property<string>("BuiltInKey")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<bool>("DoubleLong")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DoubleShort")
                        .HasColumnType("INTEGER");

                    // Dimensions are doubles stored as REAL, so values such as 210.0 and 297.0
                    // round-trip as floating point.
                    b.Property<double>("HeightMm")
                        .HasColumnType("REAL");

                    b.Property<bool>("IsCustom")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<int>("PaperKind")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PaperType")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Single")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("TwoUp")
                        .HasColumnType("INTEGER");

                    b.Property<double>("WidthMm")
                        .HasColumnType("REAL");

                    b.HasKey("Id");

                    // Example: rows with BuiltInKey null and null both save; two rows with the
                    // same non-null value fail the second insert.
                    b.HasIndex("BuiltInKey")
                        .IsUnique();

                    b.ToTable("Papers");
                });

            // One row per combination of paper and print type, enforced by the unique index below.
            modelBuilder.Entity("rallezo.Domain.Entities.PrintConfiguration", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<int>("Alignment")
                        .HasColumnType("INTEGER");

                    // Opaque byte arrays stored as BLOB; the model puts no size limit or structure
                    // on them.
                    b.Property<byte[]>("DevModeArray")
                        .HasColumnType("BLOB");

                    b.Property<bool>("EnableTwoUpShrinkCompensation")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ImpositionMode")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("MacArchivedPrintInfo")
                        .HasColumnType("BLOB");

                    b.Property<string>("MultiPrinterModePrinterName")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    // Required foreign key to Papers through column PaperID; deleting the paper
                    // deletes its configurations.
                    b.Property<Guid>("PaperId")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("PaperID");

                    b.Property<int>("PrintType")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PrintableAreaCompensationMode")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PrintableAreaMode")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ScaleMode")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SinglePrinterModeDriverVersion")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<string>("SinglePrinterModePrinterName")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Composite unique index: a given PaperId may appear once per PrintType value.
                    // Example: (paper P, 0) and (paper P, 1) are both allowed, a second (paper P,
                    // 0) is rejected. The index also serves lookups by PaperId alone, since that
                    // is its leading column.
                    b.HasIndex("PaperId", "PrintType")
                        .IsUnique();

                    b.ToTable("PrintConfigurations");
                });

            // A stand-alone table with no foreign keys.
            modelBuilder.Entity("rallezo.Domain.Entities.QuickInstrumentation", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<int>("DisplayIndex")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    // Nullable TEXT with no length limit in the model, unlike the required,
                    // length-limited DisplayName above.
                    b.Property<string>("DisplayNames")
                        .HasColumnType("TEXT");

                    b.Property<string>("Icon")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<bool>("InUse")
                        .HasColumnType("INTEGER");

                    // Required TEXT with no length limit; the model gives it no further structure.
                    b.Property<string>("Instrumentation")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsEditable")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsMandatory")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("QuickInstrumentations");
                });

            // Each Section belongs to one Family through a required FamilyID foreign key.
            modelBuilder.Entity("rallezo.Domain.Entities.Section", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<Guid>("FamilyId")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("FamilyID");

                    b.Property<string>("LegacyName")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    // Two separate integer orderings are stored per section; the model does not
                    // tie them together.
                    b.Property<int>("SectionDisplayIndex")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SectionWithinOrchestraIndex")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("FamilyId");

                    b.ToTable("Sections");
                });

            // Same per-culture pattern as the instrument abbreviations, keyed to a Section through
            // SectionID.
            modelBuilder.Entity("rallezo.Domain.Entities.SectionAbbreviation", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<string>("Culture")
                        .IsRequired()
                        .HasMaxLength(2)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsDefault")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("SectionId")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("SectionID");

                    b.HasKey("Id");

                    b.HasIndex("SectionId");

                    b.ToTable("SectionAbbreviations");
                });

            // Per-culture section names; IsPlural here matches the same flag on FamilyName and
            // InstrumentName.
            modelBuilder.Entity("rallezo.Domain.Entities.SectionName", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<string>("Culture")
                        .IsRequired()
                        .HasMaxLength(2)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsDefault")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsPlural")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("SectionId")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("SectionID");

                    b.HasKey("Id");

                    b.HasIndex("SectionId");

                    b.ToTable("SectionNames");
                });

            // Links a Section to a PaperUse and stores default print values for it; both foreign
            // keys are required.
            modelBuilder.Entity("rallezo.Domain.Entities.SectionPrintDefault", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<int>("DefaultNumCopies")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DefaultPrintPartNumbers")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DefaultPrintType")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DeskNumberPrefix")
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayNames")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("PaperId")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("PaperID");

                    b.Property<Guid>("SectionId")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("SectionID");

                    b.HasKey("Id");

                    b.HasIndex("PaperId");

                    // Composite unique index: within one Section every Name must differ, while two
                    // sections may reuse a name. Example: (section S, "A") and (section T, "A")
                    // both save; a second (section S, "A") is rejected.
                    b.HasIndex("SectionId", "Name")
                        .IsUnique();

                    b.ToTable("SectionPrintDefaults");
                });

            // Key-value table keyed by the string Name, with no generated key; callers provide the
            // Name, and saving an existing Name as a new row violates the key.
            modelBuilder.Entity("rallezo.Domain.Entities.Setting", b =>
                {
                    b.Property<string>("Name")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<string>("Data")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Required and limited to 20 characters in the model.
                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("Name");

                    b.ToTable("Settings");
                });

            // First derived canvas type; its columns are added to CanvasObjects. In
            // table-per-hierarchy, EF Core makes derived-type columns nullable in the database, so
            // rows of other types leave them empty.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.RectangularCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.CanvasObject");

                    // A non-nullable double on RectangularCanvasObject and its subtypes, but its
                    // column must be nullable because base CanvasObject rows have no value for it.
                    b.Property<double>("HeightMm")
                        .HasColumnType("REAL");

                    b.Property<double>("WidthMm")
                        .HasColumnType("REAL");

                    b.HasDiscriminator().HasValue("RectangularCanvasObject");
                });

            // Derives from RectangularCanvasObject, so an image row also fills HeightMm and
            // WidthMm in addition to the image columns below.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.ImageCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.RectangularCanvasObject");

                    b.Property<string>("ImageContentType")
                        .HasColumnType("TEXT");

                    // Image bytes are stored inline in the shared CanvasObjects table, not in a
                    // separate table.
                    b.Property<byte[]>("ImageData")
                        .HasColumnType("BLOB");

                    b.Property<string>("ImageFileName")
                        .HasColumnType("TEXT");

                    b.HasDiscriminator().HasValue("ImageCanvasObject");
                });

            // Sibling of ImageCanvasObject under RectangularCanvasObject; each row is one or the
            // other, told apart by Discriminator.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.RectangleCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.RectangularCanvasObject");

                    // IsRequired holds for RectangleCanvasObject entities in the model; rows of
                    // other types in the shared table still have no value here.
                    b.Property<string>("FillHexColor")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("StrokeHexColor")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<float>("StrokeWidth")
                        .HasColumnType("REAL");

                    b.HasDiscriminator().HasValue("RectangleCanvasObject");
                });

            // Intermediate type holding the font and alignment columns shared by the four
            // text-based types below.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.TextFormattingCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.RectangularCanvasObject");

                    b.Property<string>("Font")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("FontHexColor")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<double>("FontSize")
                        .HasColumnType("REAL");

                    b.Property<bool>("IsBold")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsItalic")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TextAlignment")
                        .HasColumnType("INTEGER");

                    b.HasDiscriminator().HasValue("TextFormattingCanvasObject");
                });

            // Adds no columns of its own; only the Discriminator value distinguishes its rows from
            // other TextFormattingCanvasObject rows.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.PartInstrumentsCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.TextFormattingCanvasObject");

                    b.HasDiscriminator().HasValue("PartInstrumentsCanvasObject");
                });

            // Adds three columns to the shared table that only rows with this discriminator use.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.PartNumbersCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.TextFormattingCanvasObject");

                    b.Property<int>("FractionBarDisplayType")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeskNumber")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TotalStyle")
                        .HasColumnType("INTEGER");

                    b.HasDiscriminator().HasValue("PartNumbersCanvasObject");
                });

            // Text is required in the model for this type only; rows of other types leave the
            // column empty.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.TextCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.TextFormattingCanvasObject");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasDiscriminator().HasValue("TextCanvasObject");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.WorkDetailsCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.TextFormattingCanvasObject");

                    b.Property<string>("TextTemplate")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasDiscriminator().HasValue("WorkDetailsCanvasObject");
                });

            // Relationships are configured after every entity type exists, because HasOne and
            // WithMany name types and properties that must already be in the model.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.CanvasObject", b =>
                {
                    // Optional relationship (nullable TemplateId) with no OnDelete, so EF Core's
                    // default for optional relationships applies: tracked dependents get their
                    // foreign key cleared rather than being deleted. WithMany("CanvasObjects")
                    // puts the inverse collection on CanvasTemplate.
                    b.HasOne("rallezo.Domain.Entities.Canvas.CanvasTemplate", "Template")
                        .WithMany("CanvasObjects")
                        .HasForeignKey("TemplateId");

                    b.Navigation("Template");
                });

            // WithMany() with no name gives CanvasTemplateType no collection back to its
            // templates; the link can only be followed from the template.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.CanvasTemplate", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Canvas.CanvasTemplateType", "TemplateType")
                        .WithMany()
                        .HasForeignKey("TemplateTypeId");

                    b.Navigation("TemplateType");
                });

            // Required relationship with cascade: deleting a Families row also deletes its
            // FamilyNames rows, and "Names" becomes Family's collection navigation.
            modelBuilder.Entity("rallezo.Domain.Entities.FamilyName", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Family", "Family")
                        .WithMany("Names")
                        .HasForeignKey("FamilyId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Family");
                });

            // Two cascading foreign keys on one table: an Instrument is deleted when either its
            // Family or its Section is deleted.
            modelBuilder.Entity("rallezo.Domain.Entities.Instrument", b =>
                {
                    // Example: deleting a Family removes its Sections through the Section
                    // relationship, each removed Section removes its Instruments, and Instruments
                    // of that Family are also removed directly through this relationship.
                    b.HasOne("rallezo.Domain.Entities.Family", "Family")
                        .WithMany()
                        .HasForeignKey("FamilyId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    // WithMany() without a name, so Section has no collection of its Instruments;
                    // queries must start from Instrument or filter by SectionId.
                    b.HasOne("rallezo.Domain.Entities.Section", "Section")
                        .WithMany()
                        .HasForeignKey("SectionId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Family");

                    b.Navigation("Section");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.InstrumentAbbreviation", b =>
                {
                    // Cascade from Instrument: removing an Instrument, including through the
                    // Family or Section cascade above, also removes its abbreviation rows.
                    b.HasOne("rallezo.Domain.Entities.Instrument", "Instrument")
                        .WithMany("Abbreviations")
                        .HasForeignKey("InstrumentId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Instrument");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.InstrumentName", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Instrument", "Instrument")
                        .WithMany("Names")
                        .HasForeignKey("InstrumentId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Instrument");
                });

            // Deleting a Papers row also deletes every PrintConfiguration that points at it.
            modelBuilder.Entity("rallezo.Domain.Entities.PrintConfiguration", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.PaperUse", "Paper")
                        .WithMany()
                        .HasForeignKey("PaperId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Paper");
                });

            // Family has no collection of Sections (WithMany() is empty); a Section is reached
            // from Family only by querying on FamilyId.
            modelBuilder.Entity("rallezo.Domain.Entities.Section", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Family", "Family")
                        .WithMany()
                        .HasForeignKey("FamilyId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Family");
                });

            // Cascade ends the chain: Family → Section → SectionAbbreviation rows are removed
            // together.
            modelBuilder.Entity("rallezo.Domain.Entities.SectionAbbreviation", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Section", "Section")
                        .WithMany("Abbreviations")
                        .HasForeignKey("SectionId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Section");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.SectionName", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Section", "Section")
                        .WithMany("Names")
                        .HasForeignKey("SectionId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Section");
                });

            // Both principals cascade: deleting either the Paper or the Section removes the
            // SectionPrintDefault row.
            modelBuilder.Entity("rallezo.Domain.Entities.SectionPrintDefault", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.PaperUse", "Paper")
                        .WithMany()
                        .HasForeignKey("PaperId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("rallezo.Domain.Entities.Section", "Section")
                        .WithMany()
                        .HasForeignKey("SectionId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Paper");

                    b.Navigation("Section");
                });

            // Inverse collection navigations come last; each Navigation call refers to a
            // navigation created by the WithMany calls above, so these blocks must stay after the
            // relationships.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.CanvasTemplate", b =>
                {
                    b.Navigation("CanvasObjects");
                });

            // Family exposes only its Names collection; Sections and Instruments of a Family have
            // no collection here.
            modelBuilder.Entity("rallezo.Domain.Entities.Family", b =>
                {
                    b.Navigation("Names");
                });

            // Instrument holds two collections, one per named WithMany above: Abbreviations and
            // Names.
            modelBuilder.Entity("rallezo.Domain.Entities.Instrument", b =>
                {
                    b.Navigation("Abbreviations");

                    b.Navigation("Names");
                });

            // Section likewise exposes Abbreviations and Names, but no collection of Instruments
            // or print defaults, since those relationships use an unnamed WithMany().
            modelBuilder.Entity("rallezo.Domain.Entities.Section", b =>
                {
                    b.Navigation("Abbreviations");

                    b.Navigation("Names");
                });
#pragma warning restore 612, 618
        }
    }
}
