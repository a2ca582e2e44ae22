/*
 * Describes for Entity Framework Core the full SQLite schema as it stands after the Rallezo30
 * migration: every entity's columns and storage types, keys, indexes, seed rows and relationships.
 * BuildTargetModel works in passes over one ModelBuilder. First it declares columns, keys and
 * indexes for each entity. Next come the canvas subtypes that extend the single CanvasObjects
 * table, then the foreign keys with their delete rules, and last the collection navigations on the
 * principal side. Ensembles own sections, naming and parsing settings, families own instruments,
 * papers feed the print settings, and templates own canvas objects. Entity types are named by
 * string, so each name must keep matching its CLR class.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Internal;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using rallezo.Domain;

#nullable disable

namespace rallezo.Domain.Migrations
{
    public partial class Rallezo30 : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Model-level annotation only; it adds no table or column and does not change the
            // schema.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.11");

            // Keyed by a caller-supplied string Id of up to 100 characters rather than a generated
            // value, so recording the same id twice fails on the primary key, and each id can
            // appear at most once in the table.
            modelBuilder.Entity("rallezo.Domain.Entities.AppliedDataMigration", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // SQLite has no date type, so the provider stores this DateTime as TEXT; any
                    // comparison or ordering done in raw SQL works on that text form.
                    b.Property<DateTime>("AppliedUtc")
                        .HasColumnType("TEXT");

                    // ApplicationVersion is not required, so a row may carry no version. The
                    // 50-character limit is model metadata only, because SQLite does not enforce
                    // lengths on TEXT columns.
                    b.Property<string>("ApplicationVersion")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("AppliedDataMigrations", (string)null);
                });

            // Root of a table-per-hierarchy mapping: CanvasObject and every subtype configured
            // further down share the single CanvasObjects table, and the Discriminator column
            // decides which class each row becomes when it is loaded.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.CanvasObject", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Holds the value set by each HasValue call in this method, such as
                    // "LineCanvasObject". A stored value that no longer matches any configured
                    // subtype cannot be materialised, so renaming a discriminator value strands
                    // existing rows.
                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("TEXT");

                    // FileScope, PagesToAddTo and PositionAnchor are stored as INTEGER codes, so
                    // renumbering whatever values they stand for changes the meaning of rows
                    // already saved.
                    b.Property<int>("FileScope")
                        .HasColumnType("INTEGER");

                    // Booleans such as IsButtonDefault are stored by the SQLite provider as
                    // INTEGER 0 or 1, which is also how filters like "IsDefault = 1" elsewhere in
                    // this model compare them.
                    b.Property<bool>("IsButtonDefault")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PagesToAddTo")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PositionAnchor")
                        .HasColumnType("INTEGER");

                    // Offsets carry the Mm suffix and are stored as REAL doubles, so fractional
                    // values round-trip without truncation.
                    b.Property<double>("RelativeXMm")
                        .HasColumnType("REAL");

                    b.Property<double>("RelativeYMm")
                        .HasColumnType("REAL");

                    // Nullable, so a canvas object may exist with no template at all. The column
                    // is named TemplateID while the property is TemplateId, which matters for any
                    // hand-written SQL.
                    b.Property<Guid?>("TemplateId")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("TemplateID");

                    b.HasKey("Id");

                    // Index on the foreign key, used when a template's CanvasObjects collection is
                    // loaded and when a template delete looks for dependents.
                    b.HasIndex("TemplateId");

                    b.ToTable("CanvasObjects", (string)null);

                    // The base type keeps its own discriminator value, so a plain CanvasObject row
                    // is allowed alongside rows of the subtypes.
                    b.HasDiscriminator<string>("Discriminator").HasValue("CanvasObject");

                    // In TPH, every subtype column is absent for rows of other types, so those
                    // columns hold NULL there; that is why subtype properties required in the
                    // class still end up as nullable columns in the table.
                    b.UseTphMappingStrategy();
                });

            // A named template that owns canvas objects, with flags for what can be edited and an
            // optional link to a CanvasTemplateType.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.CanvasTemplate", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // CanAddRemoveObjects, IsEditable, IsInUse and IsMandatory are independent
                    // flags; no constraint ties them together, so any combination can be stored.
                    b.Property<bool>("CanAddRemoveObjects")
                        .HasColumnType("INTEGER");

                    // Plain integer with no unique index, so two templates can share a
                    // DisplayIndex and any ordering tie has to be broken by whoever reads them.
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

                    // Optional link to a template type, stored in the column TemplateTypeID; NULL
                    // means the template has no type.
                    b.Property<Guid?>("TemplateTypeId")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("TemplateTypeID");

                    // Type is an INTEGER code separate from the TemplateTypeId link, so the two
                    // can be set independently.
                    b.Property<int>("Type")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("TemplateTypeId");

                    b.ToTable("CanvasTemplates", (string)null);
                });

            // Lookup table of template type names. CanvasTemplate refers to it without a back
            // collection, so a type cannot list its templates through a navigation.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.CanvasTemplateType", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("CanvasTemplateTypes", (string)null);
                });

            // ValueGeneratedOnAdd on a Guid key means EF supplies a new Guid when an entity is
            // added with an empty key; the value is stored as TEXT in the column ID.
            modelBuilder.Entity("rallezo.Domain.Entities.Ensemble", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<int>("DisplayIndex")
                        .HasColumnType("INTEGER");

                    // IsBuiltIn marks rows such as the seeded orchestra below; the schema itself
                    // does not stop such rows from being edited or deleted.
                    b.Property<bool>("IsBuiltIn")
                        .HasColumnType("INTEGER");

                    // ShorthandKey and ShorthandMatches are both nullable; the seeded ensemble
                    // sets neither, so both start as NULL for it.
                    b.Property<string>("ShorthandKey")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<string>("ShorthandMatches")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Ensembles", (string)null);

                    // Seeds the one built-in ensemble. EF matches seed rows by primary key, so
                    // this Guid must stay fixed: the EnsembleName seeds refer to it, and changing
                    // it would make a later migration delete and reinsert the row, with the
                    // cascades that follow.
                    b.HasData(
                        new
                        {
                            Id = new Guid("5d0f3c2a-8a51-4f8e-9c1b-7a4e2f6b9d10"),
                            DisplayIndex = 0,
                            IsBuiltIn = true
                        });
                });

            // Localised names for an ensemble, one row per name and culture, deleted together with
            // their ensemble.
            modelBuilder.Entity("rallezo.Domain.Entities.EnsembleName", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    // Two-character culture code, as in the seeded en, fr, pl, sv and fi. SQLite
                    // does not enforce the length, and no index makes (EnsembleId, Culture)
                    // unique, so duplicate names per culture are possible.
                    b.Property<string>("Culture")
                        .IsRequired()
                        .HasMaxLength(2)
                        .HasColumnType("TEXT");

                    // Required foreign key stored in column EnsembleID; the index below serves
                    // loading an ensemble's Names collection.
                    b.Property<Guid>("EnsembleId")
                        .HasColumnType("TEXT")
                        .HasColumnName("EnsembleID");

                    // Unlike parsing schemes, no filtered unique index guards IsDefault here, so
                    // keeping one default name per culture is up to the code that writes names.
                    b.Property<bool>("IsDefault")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("EnsembleId");

                    b.ToTable("EnsembleNames", (string)null);

                    // Five names for the seeded ensemble, one per culture and each flagged
                    // IsDefault, so the seed holds exactly one default name per language. Their
                    // fixed Guid keys must not change, for the same key-matching reason as the
                    // ensemble seed.
                    b.HasData(
                        new
                        {
                            Id = new Guid("c3a1f0b2-5e44-4c1a-8f0e-2b7d9a6c1e01"),
                            Culture = "en",
                            EnsembleId = new Guid("5d0f3c2a-8a51-4f8e-9c1b-7a4e2f6b9d10"),
                            IsDefault = true,
                            Name = "Symphony Orchestra"
                        },
                        new
                        {
                            Id = new Guid("c3a1f0b2-5e44-4c1a-8f0e-2b7d9a6c1e02"),
                            Culture = "fr",
                            EnsembleId = new Guid("5d0f3c2a-8a51-4f8e-9c1b-7a4e2f6b9d10"),
                            IsDefault = true,
                            Name = "Orchestre symphonique"
                        },
                        new
                        {
                            Id = new Guid("c3a1f0b2-5e44-4c1a-8f0e-2b7d9a6c1e03"),
                            Culture = "pl",
                            EnsembleId = new Guid("5d0f3c2a-8a51-4f8e-9c1b-7a4e2f6b9d10"),
                            IsDefault = true,
                            Name = "Orkiestra symfoniczna"
                        },
                        new
                        {
                            Id = new Guid("c3a1f0b2-5e44-4c1a-8f0e-2b7d9a6c1e04"),
                            Culture = "sv",
                            EnsembleId = new Guid("5d0f3c2a-8a51-4f8e-9c1b-7a4e2f6b9d10"),
                            IsDefault = true,
                            Name = "Symfoniorkester"
                        },
                        new
                        {
                            Id = new Guid("c3a1f0b2-5e44-4c1a-8f0e-2b7d9a6c1e05"),
                            Culture = "fi",
                            EnsembleId = new Guid("5d0f3c2a-8a51-4f8e-9c1b-7a4e2f6b9d10"),
                            IsDefault = true,
                            Name = "Sinfoniaorkesteri"
                        });
                });

            // An instrument family; its names hang off it, and instruments and sections both point
            // to it with cascading deletes.
            modelBuilder.Entity("rallezo.Domain.Entities.Family", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<int>("DisplayIndex")
                        .HasColumnType("INTEGER");

                    // Required Name of up to 50 characters, kept alongside the localised
                    // FamilyName rows; no index makes it unique.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Families", (string)null);
                });

            // Localised family names, keyed per row, so one family can carry several names per
            // culture.
            modelBuilder.Entity("rallezo.Domain.Entities.FamilyName", b =>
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

                    b.Property<Guid>("FamilyId")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("FamilyID");

                    b.Property<bool>("IsDefault")
                        .HasColumnType("INTEGER");

                    // IsPlural lets a family carry singular and plural forms side by side; the
                    // schema does not limit how many rows of each kind exist for one culture.
                    b.Property<bool>("IsPlural")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("FamilyId");

                    b.ToTable("FamilyNames", (string)null);
                });

            // Stands alone with no relationships. Each row pairs a required Token with
            // DisplayText, is ordered by DisplayIndex and can be switched off through InUse rather
            // than deleted.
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

                    // IsPunctuation is just a flag on the row; Token and DisplayText are still
                    // both required even for punctuation rows.
                    b.Property<bool>("IsPunctuation")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Token")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("FileNameComponents", (string)null);
                });

            // Per-ensemble settings for building file names: style codes, separators and flags,
            // all in one row.
            modelBuilder.Entity("rallezo.Domain.Entities.FileNamingProfile", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    // Each Style column holds an INTEGER code, so renumbering whatever values they
                    // stand for silently changes every stored profile.
                    b.Property<int>("CombinedPartNameStyle")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("CombinedPartsSkipNumbers")
                        .HasColumnType("INTEGER");

                    // DoublingText, FileNameTemplate, the separators and OverdubAbbreviation are
                    // NOT NULL, so every profile row must supply all of them.
                    b.Property<string>("DoublingText")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("EnsembleId")
                        .HasColumnType("TEXT")
                        .HasColumnName("EnsembleID");

                    b.Property<int>("FileNameStyle")
                        .HasColumnType("INTEGER");

                    b.Property<string>("FileNameTemplate")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // FileNameTemplateNeedsReview is a stored flag next to FileNameTemplate;
                    // nothing in the schema sets or clears it when the template changes.
                    b.Property<bool>("FileNameTemplateNeedsReview")
                        .HasColumnType("INTEGER");

                    b.Property<string>("InstrumentAndNumberSeparator")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("NameSubNumberSeparator")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("NameSubNumberStyle")
                        .HasColumnType("INTEGER");

                    b.Property<string>("OverdubAbbreviation")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // A plain INTEGER with no range check in the schema, so zero or negative
                    // values are accepted by the database.
                    b.Property<int>("PlayerWithinOrchestraNumberStartNumber")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PlayerWithinOrchestraNumberStyle")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PlayerWithinSectionNumberStyle")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SectionNumberStyle")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("SubNumberInPartName")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("SubNumberOverdubs")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SubNumberSeparator")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("SubNumberStyle")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("UseRomanPartNumbers")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The unique index makes the profile one-per-ensemble even though the
                    // relationship below is declared many-to-one, so inserting a second profile
                    // for the same ensemble fails.
                    b.HasIndex("EnsembleId")
                        .IsUnique();

                    b.ToTable("FileNamingProfiles", (string)null);
                });

            // An instrument belongs to exactly one family, and its names, abbreviations and
            // section memberships depend on it.
            modelBuilder.Entity("rallezo.Domain.Entities.Instrument", b =>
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

                    // UIC is an INTEGER column with no index or uniqueness constraint, so
                    // duplicate values across instruments are accepted.
                    b.Property<int>("UIC")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("FamilyId");

                    b.ToTable("Instruments", (string)null);
                });

            // Short localised forms of an instrument, one row per form and culture, removed with
            // their instrument.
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

                    b.ToTable("InstrumentAbbreviations", (string)null);
                });

            // Localised instrument names with the same Culture, IsDefault and IsPlural layout as
            // FamilyName.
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

                    b.ToTable("InstrumentNames", (string)null);
                });

            // A named set of brackets and separators plus ordered segments, attached to one
            // ensemble.
            modelBuilder.Entity("rallezo.Domain.Entities.InstrumentationParsingScheme", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<Guid>("EnsembleId")
                        .HasColumnType("TEXT")
                        .HasColumnName("EnsembleID");

                    b.Property<bool>("IsBuiltIn")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDefault")
                        .HasColumnType("INTEGER");

                    // Bracket and separator sets are each stored as a single required TEXT value
                    // rather than as separate rows.
                    b.Property<string>("LeftBrackets")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("PrimarySeparators")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("RightBrackets")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("SecondarySeparators")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("TertiarySeparators")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // UsesSeparatorSettings is a flag alongside the separator columns; those
                    // columns stay required whether or not it is set.
                    b.Property<bool>("UsesSeparatorSettings")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Filtered unique index: only rows with IsDefault = 1 enter it, so an ensemble
                    // can have any number of schemes but at most one default. With scheme A the
                    // default, marking B as default while A still has IsDefault = 1 is rejected; A
                    // must be cleared first.
                    b.HasIndex("EnsembleId")
                        .IsUnique()
                        .HasDatabaseName("IX_InstrumentationParsingSchemes_EnsembleID_Default")
                        .HasFilter("IsDefault = 1");

                    b.ToTable("InstrumentationParsingSchemes", (string)null);
                });

            // One ordered step of a parsing scheme; the segments are deleted with their scheme.
            modelBuilder.Entity("rallezo.Domain.Entities.InstrumentationParsingSegment", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    // Kind and DoublingStyle are TEXT columns rather than integer codes, so stored
                    // values are matched by their spelling.
                    b.Property<string>("DoublingStyle")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    // Locator and Targets are required, while Options may be NULL.
                    b.Property<string>("Locator")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Options")
                        .HasColumnType("TEXT");

                    // Order places the segment within its scheme; see the unique index below.
                    b.Property<int>("Order")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("SchemeId")
                        .HasColumnType("TEXT")
                        .HasColumnName("SchemeID");

                    b.Property<string>("Targets")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Each Order value can appear once per scheme. Swapping positions 1 and 2 in
                    // place would leave two rows on the same Order for a moment, which SQLite
                    // rejects, so a reorder has to pass through a free value.
                    b.HasIndex("SchemeId", "Order")
                        .IsUnique();

                    b.ToTable("InstrumentationParsingSegments", (string)null);
                });

            // Entity PaperUse is stored in the table Papers, so class name and table name differ
            // in SQL.
            modelBuilder.Entity("rallezo.Domain.Entities.PaperUse", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    // Booklet, DoubleLong, DoubleShort, Single and TwoUp are separate boolean
                    // flags; no constraint ties them together.
                    b.Property<bool>("Booklet")
                        .HasColumnType("INTEGER");

                    // Nullable but uniquely indexed. SQLite treats NULLs as distinct in a unique
                    // index, so any number of rows without a key can coexist, while each non-null
                    // BuiltInKey appears once.
                    b.Property<string>("BuiltInKey")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<bool>("DoubleLong")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DoubleShort")
                        .HasColumnType("INTEGER");

                    // HeightMm and WidthMm are REAL doubles with no check on sign or ordering.
                    b.Property<double>("HeightMm")
                        .HasColumnType("REAL");

                    b.Property<bool>("IsCustom")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    // PaperKind and PaperType are INTEGER codes stored independently of each
                    // other.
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

                    b.HasIndex("BuiltInKey")
                        .IsUnique();

                    b.ToTable("Papers", (string)null);
                });

            // Every setting column here is nullable, in contrast to the required Default columns
            // on SectionPrintDefault, so an override row can leave any of them empty.
            modelBuilder.Entity("rallezo.Domain.Entities.PartPrintOverride", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<string>("CopyNumbering")
                        .HasColumnType("TEXT");

                    b.Property<int?>("Designation")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DeskNumberPrefix")
                        .HasColumnType("TEXT");

                    b.Property<int>("DisplayIndex")
                        .HasColumnType("INTEGER");

                    // Nullable link to one instrument, stored in InstrumentID, so an override need
                    // not name an instrument.
                    b.Property<Guid?>("InstrumentId")
                        .HasColumnType("TEXT")
                        .HasColumnName("InstrumentID");

                    b.Property<int?>("NumCopies")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("PaperId")
                        .HasColumnType("TEXT")
                        .HasColumnName("PaperID");

                    b.Property<int?>("PartNumber")
                        .HasColumnType("INTEGER");

                    b.Property<bool?>("PrintPartNumbers")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("PrintType")
                        .HasColumnType("INTEGER");

                    // Required link to the SectionPrintDefault that owns the override; deleting
                    // that default deletes the override.
                    b.Property<Guid>("SectionPrintDefaultId")
                        .HasColumnType("TEXT")
                        .HasColumnName("SectionPrintDefaultID");

                    b.HasKey("Id");

                    b.HasIndex("InstrumentId");

                    b.HasIndex("PaperId");

                    b.HasIndex("SectionPrintDefaultId");

                    b.ToTable("PartPrintOverrides", (string)null);
                });

            // Print settings for one paper and print type, including opaque printer data.
            modelBuilder.Entity("rallezo.Domain.Entities.PrintConfiguration", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<int>("Alignment")
                        .HasColumnType("INTEGER");

                    // DevModeArray and MacArchivedPrintInfo are nullable BLOBs holding printer
                    // data as opaque bytes; the schema does not look inside them.
                    b.Property<byte[]>("DevModeArray")
                        .HasColumnType("BLOB");

                    b.Property<bool>("EnableTwoUpShrinkCompensation")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ImpositionMode")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("MacArchivedPrintInfo")
                        .HasColumnType("BLOB");

                    // Printer names and driver version are nullable TEXT limited to 50 characters
                    // in metadata only, since SQLite does not enforce the limit.
                    b.Property<string>("MultiPrinterModePrinterName")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    // Required paper link in column PaperID; together with PrintType it forms the
                    // unique index below.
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

                    // One configuration per paper and print type: a paper may have a row for
                    // PrintType 0 and another for 1, but a second row for 1 is rejected.
                    b.HasIndex("PaperId", "PrintType")
                        .IsUnique();

                    b.ToTable("PrintConfigurations", (string)null);
                });

            // A saved instrumentation preset belonging to one ensemble, deleted with that
            // ensemble.
            modelBuilder.Entity("rallezo.Domain.Entities.QuickInstrumentation", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<int>("DisplayIndex")
                        .HasColumnType("INTEGER");

                    // DisplayName is required and limited to 50 characters, while DisplayNames is
                    // an unbounded nullable TEXT stored beside it.
                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayNames")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("EnsembleId")
                        .HasColumnType("TEXT")
                        .HasColumnName("EnsembleID");

                    // Icon is required and limited to 8 characters in metadata; SQLite will still
                    // store longer text.
                    b.Property<string>("Icon")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<bool>("InUse")
                        .HasColumnType("INTEGER");

                    // Instrumentation is required TEXT; Structure is optional TEXT stored beside
                    // it.
                    b.Property<string>("Instrumentation")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // IsEditable, InUse and IsMandatory are independent flags with no constraint
                    // linking them.
                    b.Property<bool>("IsEditable")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsMandatory")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Structure")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("EnsembleId");

                    b.ToTable("QuickInstrumentations", (string)null);
                });

            // A section belongs to one ensemble and one family and may join a naming group; its
            // names, abbreviations, memberships and print defaults depend on it.
            modelBuilder.Entity("rallezo.Domain.Entities.Section", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<Guid>("EnsembleId")
                        .HasColumnType("TEXT")
                        .HasColumnName("EnsembleID");

                    b.Property<Guid>("FamilyId")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("FamilyID");

                    b.Property<bool>("IsBuiltIn")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsEnabled")
                        .HasColumnType("INTEGER");

                    // Kind and Role are INTEGER codes; Role also feeds the filtered unique index
                    // below.
                    b.Property<int>("Kind")
                        .HasColumnType("INTEGER");

                    // LegacyName is required even though localised names live in SectionName rows,
                    // so every section must carry one.
                    b.Property<string>("LegacyName")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<int>("Role")
                        .HasColumnType("INTEGER");

                    // SectionDisplayIndex and SectionWithinOrchestraIndex are plain integers with
                    // no uniqueness, so duplicates are accepted.
                    b.Property<int>("SectionDisplayIndex")
                        .HasColumnType("INTEGER");

                    // Optional naming group; NULL leaves the section outside any group.
                    b.Property<Guid?>("SectionNamingGroupId")
                        .HasColumnType("TEXT")
                        .HasColumnName("SectionNamingGroupID");

                    b.Property<int>("SectionWithinOrchestraIndex")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("FamilyId");

                    b.HasIndex("SectionNamingGroupId");

                    // Within one ensemble each non-zero Role may be held by one section only. Rows
                    // with Role 0 are left out of the index, so many sections can share it. The
                    // filter is raw SQL naming the quoted column, so it must be kept in step if
                    // that column is renamed.
                    b.HasIndex("EnsembleId", "Role")
                        .IsUnique()
                        .HasFilter("\"Role\" <> 0");

                    b.ToTable("Sections", (string)null);
                });

            // Localised section abbreviations with IsBuiltIn and IsDefault flags, removed with
            // their section.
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

                    b.Property<bool>("IsBuiltIn")
                        .HasColumnType("INTEGER");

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

                    b.ToTable("SectionAbbreviations", (string)null);
                });

            // Join entity between sections and instruments with its own IsBuiltIn payload. The
            // composite key (SectionId, InstrumentId) lets an instrument appear in a section once,
            // while one instrument may sit in many sections.
            modelBuilder.Entity("rallezo.Domain.Entities.SectionInstrument", b =>
                {
                    b.Property<Guid>("SectionId")
                        .HasColumnType("TEXT")
                        .HasColumnName("SectionID");

                    b.Property<Guid>("InstrumentId")
                        .HasColumnType("TEXT")
                        .HasColumnName("InstrumentID");

                    b.Property<bool>("IsBuiltIn")
                        .HasColumnType("INTEGER");

                    b.HasKey("SectionId", "InstrumentId");

                    // The primary key already serves lookups that start from SectionId; this
                    // separate index covers lookups and cascading deletes that start from the
                    // instrument.
                    b.HasIndex("InstrumentId");

                    b.ToTable("SectionInstruments", (string)null);
                });

            // Localised section names with singular and plural forms, removed with their section.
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

                    b.Property<bool>("IsBuiltIn")
                        .HasColumnType("INTEGER");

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

                    b.ToTable("SectionNames", (string)null);
                });

            // Groups sections of one ensemble for naming, with a required number style, prefix and
            // suffix.
            modelBuilder.Entity("rallezo.Domain.Entities.SectionNamingGroup", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<int>("DisplayIndex")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("EnsembleId")
                        .HasColumnType("TEXT")
                        .HasColumnName("EnsembleID");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // Unlike the matching columns on FileNamingProfile, NameSubNumberSeparator,
                    // NameSubNumberStyle, SubNumberSeparator and SubNumberStyle are nullable here,
                    // so a group may leave them unset.
                    b.Property<string>("NameSubNumberSeparator")
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<int?>("NameSubNumberStyle")
                        .HasColumnType("INTEGER");

                    b.Property<int>("NumberStyle")
                        .HasColumnType("INTEGER");

                    // Prefix and Suffix are required and limited to 50 characters in metadata.
                    b.Property<string>("Prefix")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<string>("SubNumberSeparator")
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<int?>("SubNumberStyle")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Suffix")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("EnsembleId");

                    b.ToTable("SectionNamingGroups", (string)null);
                });

            // A named print setup for one section on one paper, owning per-part overrides.
            modelBuilder.Entity("rallezo.Domain.Entities.SectionPrintDefault", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<string>("CopyNumbering")
                        .HasColumnType("TEXT");

                    // DefaultNumCopies, DefaultPrintPartNumbers and DefaultPrintType are required,
                    // so every default row carries a value that PartPrintOverride can leave NULL.
                    b.Property<int>("DefaultNumCopies")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DefaultPrintPartNumbers")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DefaultPrintType")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DeskNumberPrefix")
                        .HasColumnType("TEXT");

                    // DisplayNames is nullable TEXT, like the column of the same name on
                    // QuickInstrumentation.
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

                    // A section can hold several print defaults but each Name only once; the same
                    // name may repeat across different sections.
                    b.HasIndex("SectionId", "Name")
                        .IsUnique();

                    b.ToTable("SectionPrintDefaults", (string)null);
                });

            // Key-value store keyed by Name, up to 50 characters. Data holds the value as text and
            // Type is a required tag of up to 20 characters stored with it, so reading a value
            // back needs both columns.
            modelBuilder.Entity("rallezo.Domain.Entities.Setting", b =>
                {
                    b.Property<string>("Name")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<string>("Data")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("Name");

                    b.ToTable("Settings", (string)null);
                });

            // First level of the canvas hierarchy: adds WidthMm and HeightMm to the CanvasObjects
            // table, left NULL for plain CanvasObject rows.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.RectangularCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.CanvasObject");

                    b.Property<double>("HeightMm")
                        .HasColumnType("REAL");

                    b.Property<double>("WidthMm")
                        .HasColumnType("REAL");

                    b.HasDiscriminator().HasValue("RectangularCanvasObject");
                });

            // Subtype of RectangularCanvasObject carrying start and end points, labels, markers,
            // arrows, backgrounds and curves.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.CutCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.RectangularCanvasObject");

                    // ArrowHeadsPerPage exists only on CutCanvasObject, so it gets its own column
                    // and lacks the shared-column marker the properties below carry.
                    b.Property<int>("ArrowHeadsPerPage")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ArrowHexColor")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // BackgroundsJson and CurvesJson hold JSON as TEXT; the schema does not check
                    // their content, and as subtype columns they hold NULL for other types.
                    b.Property<string>("BackgroundsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<double>("CornerMarginMm")
                        .HasColumnType("REAL");

                    b.Property<string>("CurvesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("CutLinkStyle")
                        .HasColumnType("INTEGER");

                    // From here on, the start and end point, label and marker properties are also
                    // declared on ExcerptCanvasObject with the same names and types, so both
                    // subtypes write the same columns; EF marks such shared columns
                    // ValueGeneratedOnUpdateSometimes.
                    b.Property<int>("CutMarkerStyle")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("INTEGER");

                    b.Property<string>("EndLabel")
                        .IsRequired()
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("TEXT");

                    // EndLabelDxMm and EndLabelDyMm are nullable doubles, so a row of this type
                    // can leave the label offset unset.
                    b.Property<double?>("EndLabelDxMm")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.Property<double?>("EndLabelDyMm")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    // EndPageIndex and StartPageIndex are INTEGER with no range check in the
                    // schema.
                    b.Property<int>("EndPageIndex")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("INTEGER");

                    b.Property<double>("EndXMm")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.Property<double>("EndYMm")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    // The explicit column name makes CutCanvasObject and ShapeCanvasObject share
                    // one FillHexColor column; StrokeHexColor and StrokeWidth below are shared the
                    // same way.
                    b.Property<string>("FillHexColor")
                        .IsRequired()
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("TEXT")
                        .HasColumnName("FillHexColor");

                    // HasBackground is stored on its own column next to BackgroundsJson, which
                    // stays required either way.
                    b.Property<bool>("HasBackground")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LabelFont")
                        .IsRequired()
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("TEXT");

                    b.Property<double>("LabelFontSize")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.Property<string>("LabelHexColor")
                        .IsRequired()
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("TEXT");

                    b.Property<bool>("LabelIsBold")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("INTEGER");

                    b.Property<bool>("LabelIsItalic")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("INTEGER");

                    b.Property<double>("MarkerHeightMm")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.Property<string>("MarkerHexColor")
                        .IsRequired()
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("TEXT");

                    // MarkerLineWidth is a float, stored in a REAL column like the double
                    // properties.
                    b.Property<float>("MarkerLineWidth")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.Property<string>("StartLabel")
                        .IsRequired()
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("TEXT");

                    b.Property<double?>("StartLabelDxMm")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.Property<double?>("StartLabelDyMm")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.Property<int>("StartPageIndex")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("INTEGER");

                    b.Property<double>("StartXMm")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.Property<double>("StartYMm")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.Property<string>("StrokeHexColor")
                        .IsRequired()
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("TEXT")
                        .HasColumnName("StrokeHexColor");

                    // StrokeWidth is a float shared by name with ShapeCanvasObject, as its
                    // explicit column name shows.
                    b.Property<float>("StrokeWidth")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL")
                        .HasColumnName("StrokeWidth");

                    b.HasDiscriminator().HasValue("CutCanvasObject");
                });

            // Holds the same start and end point, label and marker set as CutCanvasObject and
            // shares those columns, but has no arrow, background, curve, fill or stroke settings.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.ExcerptCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.RectangularCanvasObject");

                    b.Property<int>("CutMarkerStyle")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("INTEGER");

                    b.Property<string>("EndLabel")
                        .IsRequired()
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("TEXT");

                    b.Property<double?>("EndLabelDxMm")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.Property<double?>("EndLabelDyMm")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.Property<int>("EndPageIndex")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("INTEGER");

                    b.Property<double>("EndXMm")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.Property<double>("EndYMm")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.Property<string>("LabelFont")
                        .IsRequired()
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("TEXT");

                    b.Property<double>("LabelFontSize")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.Property<string>("LabelHexColor")
                        .IsRequired()
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("TEXT");

                    b.Property<bool>("LabelIsBold")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("INTEGER");

                    b.Property<bool>("LabelIsItalic")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("INTEGER");

                    b.Property<double>("MarkerHeightMm")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.Property<string>("MarkerHexColor")
                        .IsRequired()
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("TEXT");

                    b.Property<float>("MarkerLineWidth")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.Property<string>("StartLabel")
                        .IsRequired()
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("TEXT");

                    b.Property<double?>("StartLabelDxMm")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.Property<double?>("StartLabelDyMm")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.Property<int>("StartPageIndex")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("INTEGER");

                    b.Property<double>("StartXMm")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.Property<double>("StartYMm")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL");

                    b.HasDiscriminator().HasValue("ExcerptCanvasObject");
                });

            // Keeps the image bytes inline in the CanvasObjects row as a BLOB, together with
            // content type and file name; all three columns are nullable.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.ImageCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.RectangularCanvasObject");

                    b.Property<string>("ImageContentType")
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("ImageData")
                        .HasColumnType("BLOB");

                    b.Property<string>("ImageFileName")
                        .HasColumnType("TEXT");

                    b.HasDiscriminator().HasValue("ImageCanvasObject");
                });

            // Base for drawn shapes: fill colour, stroke colour and stroke width, each in a column
            // shared with CutCanvasObject.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.ShapeCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.RectangularCanvasObject");

                    b.Property<string>("FillHexColor")
                        .IsRequired()
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("TEXT")
                        .HasColumnName("FillHexColor");

                    b.Property<string>("StrokeHexColor")
                        .IsRequired()
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("TEXT")
                        .HasColumnName("StrokeHexColor");

                    b.Property<float>("StrokeWidth")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("REAL")
                        .HasColumnName("StrokeWidth");

                    b.HasDiscriminator().HasValue("ShapeCanvasObject");
                });

            // Base for text-bearing objects, adding font, colour, size, bold, italic and an
            // INTEGER TextAlignment code.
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

            // Adds only OutlineJson, nullable TEXT, on top of the shape settings.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.FreeformCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.ShapeCanvasObject");

                    b.Property<string>("OutlineJson")
                        .HasColumnType("TEXT");

                    b.HasDiscriminator().HasValue("FreeformCanvasObject");
                });

            // EndArrowHead, LineStyle and StartArrowHead have explicit column names so
            // FreeformLineCanvasObject and LineCanvasObject share them; PathJson is this type's
            // own.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.FreeformLineCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.ShapeCanvasObject");

                    b.Property<int>("EndArrowHead")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("INTEGER")
                        .HasColumnName("EndArrowHead");

                    b.Property<int>("LineStyle")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("INTEGER")
                        .HasColumnName("LineStyle");

                    b.Property<string>("PathJson")
                        .HasColumnType("TEXT");

                    b.Property<int>("StartArrowHead")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("INTEGER")
                        .HasColumnName("StartArrowHead");

                    b.HasDiscriminator().HasValue("FreeformLineCanvasObject");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.LineCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.ShapeCanvasObject");

                    b.Property<int>("EndArrowHead")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("INTEGER")
                        .HasColumnName("EndArrowHead");

                    b.Property<int>("LineStyle")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("INTEGER")
                        .HasColumnName("LineStyle");

                    b.Property<int>("StartArrowHead")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("INTEGER")
                        .HasColumnName("StartArrowHead");

                    // StartCorner exists only on LineCanvasObject, so it has its own column and no
                    // shared-column marker.
                    b.Property<int>("StartCorner")
                        .HasColumnType("INTEGER");

                    b.HasDiscriminator().HasValue("LineCanvasObject");
                });

            // Adds a single IsCircle flag to the shape settings.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.OvalCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.ShapeCanvasObject");

                    b.Property<bool>("IsCircle")
                        .HasColumnType("INTEGER");

                    b.HasDiscriminator().HasValue("OvalCanvasObject");
                });

            // Adds no columns; a row differs from other shapes only by its discriminator value.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.RectangleCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.ShapeCanvasObject");

                    b.HasDiscriminator().HasValue("RectangleCanvasObject");
                });

            // Page-number text with prefix, suffix, foldout sub-numbering and mirroring settings.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.PageNumbersCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.TextFormattingCanvasObject");

                    b.Property<string>("FoldoutSubNumberSeparator")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("FoldoutSubNumberStyle")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("MirrorOnEvenPages")
                        .HasColumnType("INTEGER");

                    // NumberingSectionsJson holds JSON as TEXT that the schema does not validate.
                    b.Property<string>("NumberingSectionsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Prefix")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("SkipLastPage")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Suffix")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("UseFoldoutSubNumbering")
                        .HasColumnType("INTEGER");

                    b.HasDiscriminator().HasValue("PageNumbersCanvasObject");
                });

            // Adds no columns beyond the text formatting; only the discriminator marks these rows.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.PartInstrumentsCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.TextFormattingCanvasObject");

                    b.HasDiscriminator().HasValue("PartInstrumentsCanvasObject");
                });

            // FractionBarDisplayType and TotalStyle are INTEGER codes; IsDeskNumber is a flag.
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

            // Fixed text stored in the required Text column.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.TextCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.TextFormattingCanvasObject");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasDiscriminator().HasValue("TextCanvasObject");
                });

            // TextTemplate is required TEXT stored for this type only.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.WorkDetailsCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.TextFormattingCanvasObject");

                    b.Property<string>("TextTemplate")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasDiscriminator().HasValue("WorkDetailsCanvasObject");
                });

            // The relationship pass starts here. Template is optional and no OnDelete is given, so
            // EF's default for an optional relationship applies: tracked objects get TemplateId
            // set to NULL when their template is deleted, while the database itself takes no
            // cascading action.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.CanvasObject", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Canvas.CanvasTemplate", "Template")
                        .WithMany("CanvasObjects")
                        .HasForeignKey("TemplateId");

                    b.Navigation("Template");
                });

            // WithMany() takes no argument because CanvasTemplateType has no collection back to
            // its templates; the link is optional, with no delete rule given.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.CanvasTemplate", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Canvas.CanvasTemplateType", "TemplateType")
                        .WithMany()
                        .HasForeignKey("TemplateTypeId");

                    b.Navigation("TemplateType");
                });

            // Required and cascading: deleting an ensemble removes all of its names, seeded ones
            // included.
            modelBuilder.Entity("rallezo.Domain.Entities.EnsembleName", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Ensemble", "Ensemble")
                        .WithMany("Names")
                        .HasForeignKey("EnsembleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Ensemble");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.FamilyName", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Family", "Family")
                        .WithMany("Names")
                        .HasForeignKey("FamilyId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Family");
                });

            // Declared many-to-one with cascade, though the unique index on EnsembleId narrows it
            // to one profile per ensemble.
            modelBuilder.Entity("rallezo.Domain.Entities.FileNamingProfile", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Ensemble", "Ensemble")
                        .WithMany()
                        .HasForeignKey("EnsembleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Ensemble");
                });

            // Deleting a family cascades to its instruments and from there to their names,
            // abbreviations, section memberships and part overrides.
            modelBuilder.Entity("rallezo.Domain.Entities.Instrument", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Family", "Family")
                        .WithMany()
                        .HasForeignKey("FamilyId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Family");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.InstrumentAbbreviation", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Instrument", "Instrument")
                        .WithMany("Abbreviations")
                        .HasForeignKey("InstrumentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Instrument");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.InstrumentName", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Instrument", "Instrument")
                        .WithMany("Names")
                        .HasForeignKey("InstrumentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Instrument");
                });

            // Schemes cascade from their ensemble, and segments cascade from their scheme, so an
            // ensemble delete clears both levels.
            modelBuilder.Entity("rallezo.Domain.Entities.InstrumentationParsingScheme", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Ensemble", "Ensemble")
                        .WithMany()
                        .HasForeignKey("EnsembleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Ensemble");
                });

            // Segments are reached through the Scheme navigation; deleting a scheme removes all of
            // its segments.
            modelBuilder.Entity("rallezo.Domain.Entities.InstrumentationParsingSegment", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.InstrumentationParsingScheme", "Scheme")
                        .WithMany("Segments")
                        .HasForeignKey("SchemeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Scheme");
                });

            // Three delete rules apply to one row. Removing its instrument deletes the override,
            // removing its paper only clears PaperId to NULL, and removing its SectionPrintDefault
            // deletes it. Instrument is optional yet cascading, so a NULL InstrumentId never
            // triggers that rule.
            modelBuilder.Entity("rallezo.Domain.Entities.PartPrintOverride", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Instrument", "Instrument")
                        .WithMany()
                        .HasForeignKey("InstrumentId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("rallezo.Domain.Entities.PaperUse", "Paper")
                        .WithMany()
                        .HasForeignKey("PaperId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("rallezo.Domain.Entities.SectionPrintDefault", "SectionPrintDefault")
                        .WithMany("PartOverrides")
                        .HasForeignKey("SectionPrintDefaultId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Instrument");

                    b.Navigation("Paper");

                    b.Navigation("SectionPrintDefault");
                });

            // Deleting a paper deletes its print configurations along with it.
            modelBuilder.Entity("rallezo.Domain.Entities.PrintConfiguration", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.PaperUse", "Paper")
                        .WithMany()
                        .HasForeignKey("PaperId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Paper");
                });

            // Quick instrumentations are deleted together with their ensemble.
            modelBuilder.Entity("rallezo.Domain.Entities.QuickInstrumentation", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Ensemble", "Ensemble")
                        .WithMany()
                        .HasForeignKey("EnsembleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Ensemble");
                });

            // Section to Ensemble is Restrict while the ensemble's other children cascade, so an
            // ensemble cannot be deleted while it still has sections. Once those are gone, the
            // ensemble delete cascades to names, the naming profile, parsing schemes, quick
            // instrumentations and naming groups.
            modelBuilder.Entity("rallezo.Domain.Entities.Section", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Ensemble", "Ensemble")
                        .WithMany("Sections")
                        .HasForeignKey("EnsembleId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Deleting a family also deletes its sections, and with them their names,
                    // abbreviations, memberships and print defaults.
                    b.HasOne("rallezo.Domain.Entities.Family", "Family")
                        .WithMany()
                        .HasForeignKey("FamilyId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Optional and Restrict: a naming group with sections still pointing at it
                    // cannot be deleted; those sections must be moved to another group or set to
                    // NULL first.
                    b.HasOne("rallezo.Domain.Entities.SectionNamingGroup", "SectionNamingGroup")
                        .WithMany("Sections")
                        .HasForeignKey("SectionNamingGroupId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Ensemble");

                    b.Navigation("Family");

                    b.Navigation("SectionNamingGroup");
                });

            // Section abbreviations cascade from their section.
            modelBuilder.Entity("rallezo.Domain.Entities.SectionAbbreviation", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Section", "Section")
                        .WithMany("Abbreviations")
                        .HasForeignKey("SectionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Section");
                });

            // Either side's deletion removes the membership row only; the instrument and the
            // section themselves survive the removal of the other.
            modelBuilder.Entity("rallezo.Domain.Entities.SectionInstrument", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Instrument", "Instrument")
                        .WithMany("Memberships")
                        .HasForeignKey("InstrumentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("rallezo.Domain.Entities.Section", "Section")
                        .WithMany("InstrumentMemberships")
                        .HasForeignKey("SectionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Instrument");

                    b.Navigation("Section");
                });

            // Section names cascade from their section.
            modelBuilder.Entity("rallezo.Domain.Entities.SectionName", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Section", "Section")
                        .WithMany("Names")
                        .HasForeignKey("SectionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Section");
                });

            // Naming groups cascade from their ensemble, but the Restrict rule from Section still
            // blocks that while any section uses the group.
            modelBuilder.Entity("rallezo.Domain.Entities.SectionNamingGroup", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Ensemble", "Ensemble")
                        .WithMany()
                        .HasForeignKey("EnsembleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Ensemble");
                });

            // Deleting a paper deletes every SectionPrintDefault on it, which cascades on to their
            // part overrides, whereas overrides that only name the paper directly just get PaperId
            // cleared. Deleting a section also removes its print defaults.
            modelBuilder.Entity("rallezo.Domain.Entities.SectionPrintDefault", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.PaperUse", "Paper")
                        .WithMany()
                        .HasForeignKey("PaperId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("rallezo.Domain.Entities.Section", "Section")
                        .WithMany()
                        .HasForeignKey("SectionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Paper");

                    b.Navigation("Section");
                });

            // Last pass: declares the collection navigations on the principal side. Each name must
            // match both a CLR collection property and the WithMany argument used above.
            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.CanvasTemplate", b =>
                {
                    b.Navigation("CanvasObjects");
                });

            // Ensemble exposes only Names and Sections; profiles, schemes, quick instrumentations
            // and naming groups were linked with WithMany() and have no collection here.
            modelBuilder.Entity("rallezo.Domain.Entities.Ensemble", b =>
                {
                    b.Navigation("Names");

                    b.Navigation("Sections");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.Family", b =>
                {
                    b.Navigation("Names");
                });

            // Memberships is the instrument side of the SectionInstrument join; Section's side is
            // InstrumentMemberships.
            modelBuilder.Entity("rallezo.Domain.Entities.Instrument", b =>
                {
                    b.Navigation("Abbreviations");

                    b.Navigation("Memberships");

                    b.Navigation("Names");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.InstrumentationParsingScheme", b =>
                {
                    b.Navigation("Segments");
                });

            // Section has no collection of print defaults, because that relationship was declared
            // with WithMany().
            modelBuilder.Entity("rallezo.Domain.Entities.Section", b =>
                {
                    b.Navigation("Abbreviations");

                    b.Navigation("InstrumentMemberships");

                    b.Navigation("Names");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.SectionNamingGroup", b =>
                {
                    b.Navigation("Sections");
                });

            // PartOverrides is the only collection on SectionPrintDefault; its members are deleted
            // with it.
            modelBuilder.Entity("rallezo.Domain.Entities.SectionPrintDefault", b =>
                {
                    b.Navigation("PartOverrides");
                });
        }
    }
}
