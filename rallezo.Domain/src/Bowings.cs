/*
 * Two-member bowing choice where Unbowed is the zero default.
 */
namespace rallezo.Domain.Entities;

public enum Bowings { Unbowed, Bowed }
