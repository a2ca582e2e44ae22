/*
 * Record bundling scale mode, alignment, a two-up shrink compensation flag, imposition mode and
 * two printable-area options; being a record, two instances with equal fields compare equal.
 */
using rallezo.Domain.Entities;

namespace rallezo.Services.Printing.Models;

public record PrintSettingsModel(PrintScaleMode ScaleMode,
                                 PrintAlignment Alignment,
                                 bool EnableTwoUpShrinkCompensation,
                                 ImpositionMode ImpositionMode,
                                 PrintableAreaCompensationMode PrintableAreaCompensationMode,
                                 PrintableAreaMode PrintableAreaMode);
