using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using rallezo.Domain;

#nullable disable

namespace rallezo.Domain.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260821235827_StandardisePaperIds")]
    partial class StandardisePaperIds
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.1");

            modelBuilder.Entity("rallezo.Domain.Entities.AppliedDataMigration", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationVersion")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AppliedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("AppliedDataMigrations");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.CanvasObject", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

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

                    b.Property<Guid?>("TemplateId")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("TemplateID");

                    b.HasKey("Id");

                    b.HasIndex("TemplateId");

                    b.ToTable("CanvasObjects", (string)null);

                    b.HasDiscriminator().HasValue("CanvasObject");

                    b.UseTphMappingStrategy();
                });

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

                    b.Property<Guid?>("TemplateTypeId")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("TemplateTypeID");

                    b.Property<int>("Type")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("TemplateTypeId");

                    b.ToTable("CanvasTemplates", (string)null);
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

                    b.ToTable("CanvasTemplateTypes", (string)null);
                });

            modelBuilder.Entity("rallezo.Domain.Entities.Family", b =>
                {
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

                    b.ToTable("Families", (string)null);
                });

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

                    b.ToTable("FileNameComponents", (string)null);
                });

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

                    b.HasIndex("FamilyId");

                    b.HasIndex("SectionId");

                    b.ToTable("Instruments", (string)null);
                });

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

            modelBuilder.Entity("rallezo.Domain.Entities.PaperUse", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<bool>("Booklet")
                        .HasColumnType("INTEGER");

                    b.Property<string>("BuiltInKey")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<bool>("DoubleLong")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DoubleShort")
                        .HasColumnType("INTEGER");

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

                    b.HasIndex("BuiltInKey")
                        .IsUnique();

                    b.ToTable("Papers", (string)null);
                });

            modelBuilder.Entity("rallezo.Domain.Entities.PrintConfiguration", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("ID");

                    b.Property<int>("Alignment")
                        .HasColumnType("INTEGER");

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

                    b.HasIndex("PaperId", "PrintType")
                        .IsUnique();

                    b.ToTable("PrintConfigurations", (string)null);
                });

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

                    b.Property<string>("DisplayNames")
                        .HasColumnType("TEXT");

                    b.Property<string>("Icon")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<bool>("InUse")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Instrumentation")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsEditable")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsMandatory")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("QuickInstrumentations", (string)null);
                });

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

                    b.Property<int>("SectionDisplayIndex")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SectionWithinOrchestraIndex")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("FamilyId");

                    b.ToTable("Sections", (string)null);
                });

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

                    b.ToTable("SectionAbbreviations", (string)null);
                });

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

                    b.ToTable("SectionNames", (string)null);
                });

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

                    b.HasIndex("SectionId", "Name")
                        .IsUnique();

                    b.ToTable("SectionPrintDefaults", (string)null);
                });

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

            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.RectangularCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.CanvasObject");

                    b.Property<double>("HeightMm")
                        .HasColumnType("REAL");

                    b.Property<double>("WidthMm")
                        .HasColumnType("REAL");

                    b.HasDiscriminator().HasValue("RectangularCanvasObject");
                });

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

            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.RectangleCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.RectangularCanvasObject");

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

            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.PartInstrumentsCanvasObject", b =>
                {
                    b.HasBaseType("rallezo.Domain.Entities.Canvas.TextFormattingCanvasObject");

                    b.HasDiscriminator().HasValue("PartInstrumentsCanvasObject");
                });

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

            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.CanvasObject", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Canvas.CanvasTemplate", "Template")
                        .WithMany("CanvasObjects")
                        .HasForeignKey("TemplateId");

                    b.Navigation("Template");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.CanvasTemplate", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Canvas.CanvasTemplateType", "TemplateType")
                        .WithMany()
                        .HasForeignKey("TemplateTypeId");

                    b.Navigation("TemplateType");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.FamilyName", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Family", "Family")
                        .WithMany("Names")
                        .HasForeignKey("FamilyId")
                        .OnDelete(DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("Family");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.Instrument", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Family", "Family")
                        .WithMany()
                        .HasForeignKey("FamilyId")
                        .OnDelete(DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.HasOne("rallezo.Domain.Entities.Section", "Section")
                        .WithMany()
                        .HasForeignKey("SectionId")
                        .OnDelete(DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("Family");

                    b.Navigation("Section");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.InstrumentAbbreviation", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Instrument", "Instrument")
                        .WithMany("Abbreviations")
                        .HasForeignKey("InstrumentId")
                        .OnDelete(DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("Instrument");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.InstrumentName", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Instrument", "Instrument")
                        .WithMany("Names")
                        .HasForeignKey("InstrumentId")
                        .OnDelete(DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("Instrument");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.PrintConfiguration", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.PaperUse", "Paper")
                        .WithMany()
                        .HasForeignKey("PaperId")
                        .OnDelete(DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("Paper");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.Section", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Family", "Family")
                        .WithMany()
                        .HasForeignKey("FamilyId")
                        .OnDelete(DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("Family");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.SectionAbbreviation", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Section", "Section")
                        .WithMany("Abbreviations")
                        .HasForeignKey("SectionId")
                        .OnDelete(DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("Section");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.SectionName", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.Section", "Section")
                        .WithMany("Names")
                        .HasForeignKey("SectionId")
                        .OnDelete(DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("Section");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.SectionPrintDefault", b =>
                {
                    b.HasOne("rallezo.Domain.Entities.PaperUse", "Paper")
                        .WithMany()
                        .HasForeignKey("PaperId")
                        .OnDelete(DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.HasOne("rallezo.Domain.Entities.Section", "Section")
                        .WithMany()
                        .HasForeignKey("SectionId")
                        .OnDelete(DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("Paper");

                    b.Navigation("Section");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.Canvas.CanvasTemplate", b =>
                {
                    b.Navigation("CanvasObjects");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.Family", b =>
                {
                    b.Navigation("Names");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.Instrument", b =>
                {
                    b.Navigation("Abbreviations");

                    b.Navigation("Names");
                });

            modelBuilder.Entity("rallezo.Domain.Entities.Section", b =>
                {
                    b.Navigation("Abbreviations");

                    b.Navigation("Names");
                });
#pragma warning restore 612, 618
        }
    }
}
