// Stands in for the ReactiveUI.Validation package: the messages of one rule or of a whole context.
using System.Collections;

namespace ReactiveUI.Validation.Collections;

public sealed class ValidationText : IEnumerable<string>
{
    private readonly string[] _texts;

    public ValidationText(IEnumerable<string> texts) => _texts = texts.ToArray();

    public static ValidationText Empty { get; } = new([]);

    public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)_texts).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
