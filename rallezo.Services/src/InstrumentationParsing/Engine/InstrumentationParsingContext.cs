/*
 * Builds, from a scheme's segments, the keyword tables and the single tokenizer used to read an
 * utterance. The constructor resolves each segment's keyword sources through the vocabulary. It
 * records which segment owns every resulting abbreviation and which words serve each segment and
 * section pair, then hands all the abbreviations to one tokenizer. KeywordsFor and FindKeyword
 * query those tables afterwards. DoublingStyleFor picks a segment's style, creating one per kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using rallezo.Services.InstrumentationParsing.Doubling;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentationParsing.Tokenizing;

namespace rallezo.Services.InstrumentationParsing.Engine;

/// <summary>
/// What the interpreter needs to read one confirmed utterance: a compiled
/// <see cref="ParsingSchemeDefinition"/>, the vocabulary that resolves its placeholders, the
/// doubling-rule composition, and the tokeniser built from the scheme's own keywords.
/// </summary>
public sealed class InstrumentationParsingContext
{
	public ParsingSchemeDefinition Scheme { get; }
	public InstrumentationVocabulary Vocabulary { get; }
	public IDoublingStyle DoublingStyle { get; }
	public PartDesignationWords Designations { get; }
	public AbbreviationTokenizer Tokenizer { get; }

	/// <summary>
	/// Shorthand for a positional instrument-list segment that targets a single section.
	/// </summary>
	public Guid? ExtraSectionId
	{
		// The init accessor builds the extra segment with exactly one target or leaves it null, so
		// index 0 is the section id.
		get => ExtraSegment?.Targets[0];
		// A non-null id becomes a positional instrument-list segment at position -1 that targets
		// only that section; null clears the segment.
		init => ExtraSegment = value is { } id
			? new ParsingSegmentDefinition(
				SegmentKind.InstrumentList,
				SegmentLocator.Positional(-1),
				[id],
				null,
				null)
			: null;
	}

	public ParsingSegmentDefinition ExtraSegment { get; private init; }

	/// <summary>
	/// Keyed by instance, so abbreviations with the same text created for different segments each
	/// keep their own owner.
	/// </summary>
	private readonly Dictionary<KnownAbbreviation, ParsingSegmentDefinition> _keywordOwners =
		new(ReferenceEqualityComparer.Instance);

	private readonly Dictionary<(ParsingSegmentDefinition, Guid), string[]> _keywordsByTarget = new();

	private readonly Dictionary<DoublingStyleKind, IDoublingStyle> _doublingStyles = new();

	public InstrumentationParsingContext(
		ParsingSchemeDefinition scheme,
		InstrumentationVocabulary vocabulary,
		IDoublingStyle doublingStyle,
		PartDesignationWords designations = null)
	{
		Scheme = scheme;
		Vocabulary = vocabulary;
		DoublingStyle = doublingStyle;
		Designations = designations ?? PartDesignationWords.None;

		var abbreviations = new List<KnownAbbreviation>();
		foreach (var segment in scheme.Segments)
		{
			// Sources are grouped by section, so each segment and section pair gets one merged
			// word list.
			foreach (var group in (segment.Locator.Keywords ?? Array.Empty<KeywordSource>()).GroupBy(k => k.SectionId))
			{
				// Resolved once, longest first, so the longest spelling wins at a position.
				var words = group
					.SelectMany(source => vocabulary.Resolve(source))
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.OrderByDescending(w => w.Length)
					.ToArray();
				// For example, resolved words "Vln" and "Violin" are stored as ["Violin", "Vln"];
				// of case-insensitive duplicates, the first spelling is kept.
				_keywordsByTarget[(segment, group.Key)] = words;

				foreach (var word in words)
				{
					var abbreviation = new KnownAbbreviation(word, null, group.Key);
					_keywordOwners[abbreviation] = segment;
					abbreviations.Add(abbreviation);
				}
			}
		}

		// One tokenizer covers every segment; FindKeyword recovers a match's segment through
		// _keywordOwners.
		Tokenizer = new AbbreviationTokenizer(abbreviations, scheme.LeftBracketCharacters, scheme.RightBracketCharacters);
	}

	/// <summary>
	/// The segment's own doubling style when it declares one (created once per kind),
	/// otherwise the context's default.
	/// </summary>
	public IDoublingStyle DoublingStyleFor(ParsingSegmentDefinition segment)
	{
		// A segment without its own kind uses the default style passed to the constructor.
		if (segment.DoublingStyle is not { } kind)
			return DoublingStyle;

		// Created on first request, so later segments declaring the same kind share one instance.
		if (!_doublingStyles.TryGetValue(kind, out var style))
		{
			style = DoublingStyles.Create(kind, null, Designations);
			_doublingStyles[kind] = style;
		}
		return style;
	}

	/// <summary>
	/// The resolved keywords a segment declares for a section, longest first; empty when none.
	/// </summary>
	public IReadOnlyList<string> KeywordsFor(ParsingSegmentDefinition segment, Guid sectionId)
		=> _keywordsByTarget.GetValueOrDefault((segment, sectionId)) ?? Array.Empty<string>();

	/// <summary>
	/// The first unbracketed keyword in <paramref name="text"/> that belongs to <paramref name="segment"/>.
	/// </summary>
	public AbbreviationMatch FindKeyword(string text, ParsingSegmentDefinition segment)
		=> Tokenizer.FindAbbreviations(text).FirstOrDefault(m =>
			m.BracketDepth == 0
			&& _keywordOwners.TryGetValue(m.Abbreviation, out var owner)
			&& ReferenceEquals(owner, segment));
}
