/*
 * Two-member choice where None, the zero value, is the default.
 */
namespace rallezo.Domain.Entities;

public enum Arranger { None, Arranger, No = None, Yes = Arranger }
