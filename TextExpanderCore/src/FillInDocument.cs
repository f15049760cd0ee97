/*
 * Turns a snippet template into a self-contained web page that shows the text with entry controls
 * in place of its {{...}} placeholders. Build parses the placeholders and replaces each marker
 * whose trimmed text matches a key with an indexed span. Placeholders with no marker are added
 * after the text. Build then embeds the field list as JSON, adds the script under a nonce and
 * wraps everything with the page style. The script reads that JSON and fills in the spans. It
 * reports values, size, insert and cancel to the host through postMessage, and it refocuses an
 * input when the host sends "focus".
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TextExpander.Core;

/// <summary>One entry editor, in document order, to be drawn wherever the snippet wants it.</summary>
public sealed record FillInField(string Kind, string Key, string Label, IReadOnlyList<string> Options);

/// <summary>
/// Builds the fill-in form page for a snippet's placeholders.
/// </summary>
/// <remarks>
/// One control per distinct placeholder: a repeated {{name}} is one field,
/// and its later occurrences show the value -- or its "[Label]" while
/// that's empty.
///
/// Tab and Shift+Tab go round the inputs; Enter inserts and Escape cancels.
/// </remarks>
public static partial class FillInDocument
{
    /// <summary>
    /// Only the first span for an index becomes a control; later spans for the same index become
    /// mirrors, repainted on every input. Enter posts the values and Escape posts a cancel, but
    /// neither fires while an input method is composing. With three inputs, Tab on the last wraps
    /// to the first ((2+1)%3), and Shift+Tab on the first goes to the last. Focus outside the
    /// inputs (index -1) moves to the first or the last. A text box is the label length plus 2
    /// wide, kept within 10 to 32, so "Name" gets 10.
    /// </summary>
    private const string Script = """
        (() => {
          const defs = JSON.parse(document.getElementById('te-fields').textContent);
          const post = message => window.chrome.webview.postMessage(message);
          const pad = n => String(n).padStart(2, '0');
          const date = new Date();
          const today = `${date.getFullYear()}-${pad(date.getMonth() + 1)}-${pad(date.getDate())}`;
          const fields = [];
          const mirrors = defs.map(() => []);

          for (const marker of document.querySelectorAll('[data-te-field]')) {
            const i = Number(marker.dataset.teField);
            const def = defs[i];
            if (fields[i]) {
              const mirror = document.createElement('span');
              mirror.className = 'te-mirror';
              mirrors[i].push(mirror);
              marker.replaceWith(mirror);
              continue;
            }
            let field;
            if (def.kind === 'dropdown') {
              field = document.createElement('select');
              for (const option of def.options) field.add(new Option(option, option));
            } else {
              field = document.createElement('input');
              if (def.kind === 'date') {
                field.type = 'date';
                field.value = today;
              } else {
                field.type = 'text';
                field.placeholder = def.label;
                field.size = Math.min(Math.max(def.label.length + 2, 10), 32);
              }
            }
            field.className = 'te-input';
            field.title = def.label;
            field.setAttribute('aria-label', def.label);
            field.addEventListener('input', changed);
            fields[i] = field;
            marker.replaceWith(field);
          }

          function values() {
            const result = {};
            defs.forEach((def, i) => { result[def.key] = fields[i] ? fields[i].value : ''; });
            return result;
          }

          // What a repeated placeholder shows: the value, or [Label] while it's empty.
          function shown(i) {
            const value = fields[i] ? fields[i].value : '';
            if (!value) return `[${defs[i].label}]`;
            if (defs[i].kind !== 'date') return value;
            const [y, m, d] = value.split('-').map(Number);
            return new Date(y, m - 1, d).toLocaleDateString();
          }

          function changed() {
            mirrors.forEach((list, i) => list.forEach(mirror => { mirror.textContent = shown(i); }));
            post({ type: 'values', values: values() });
          }

          let height = 0;
          function measure() {
            const next = Math.ceil(document.body.getBoundingClientRect().height);
            if (next !== height) {
              height = next;
              post({ type: 'size', height });
            }
          }

          document.addEventListener('keydown', e => {
            if (e.isComposing) return;
            if (e.key === 'Enter') {
              e.preventDefault();
              post({ type: 'insert', values: values() });
            } else if (e.key === 'Escape') {
              e.preventDefault();
              post({ type: 'cancel' });
            } else if (e.key === 'Tab') {
              // Tab goes round the fields, as in the extension's dialog.
              const inputs = [...document.querySelectorAll('.te-input')];
              if (inputs.length === 0) return;
              e.preventDefault();
              const at = inputs.indexOf(document.activeElement);
              inputs[e.shiftKey ? (at <= 0 ? inputs.length - 1 : at - 1) : (at + 1) % inputs.length].focus();
            }
          });

          window.chrome.webview.addEventListener('message', e => {
            if (e.data !== 'focus') return;
            const active = document.activeElement;
            (active && active.classList.contains('te-input') ? active : document.querySelector('.te-input'))?.focus();
          });

          changed();
          measure();
          // Images can finish loading later and make the page taller.
          new ResizeObserver(measure).observe(document.body);
          document.querySelector('.te-input')?.focus();
        })();
        """;

    /// <summary>
    /// The fill-in form for a template's {{fields}}: the template itself, with
    /// each placeholder's first occurrence an entry control and each repeat
    /// its echo. Placeholders the body doesn't mark follow the text with
    /// their labels. The page reports to its host and runs only its own
    /// script, by nonce.
    /// </summary>
    public static string Build(string template, bool dark, string accent, string accentText, string nonce)
    {
        // Decides the rendering path and whether labels must be decoded, since an HTML template
        // carries its placeholder text HTML-encoded.
        var html = HtmlText.IsHtml(template);
        var definitions = Placeholders.Parse(template);
        // Maps each key to its position in definitions, which is also the index used in the
        // markers and in the JSON array; for a repeated key, the later index wins.
        var indexOf = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < definitions.Count; i++) indexOf[definitions[i].Key] = i;
        // Indices of the placeholders that have a marker in the body.
        var placed = new HashSet<int>();
        string rendered;
        if (html)
        {
            // Only a marker that isn't inside a tag.
            rendered = MarkerInText().Replace(
                HtmlText.PrepareForPaste(template),
                match => TryGetFieldSpan(match, indexOf, placed) ?? match.Value);
        }
        else
        {
            var page = new System.Text.StringBuilder();
            var cursor = 0;
            // Plain text is encoded piece by piece between markers, so characters such as '<' show
            // literally while the spans stay markup.
            foreach (Match match in Pattern().Matches(template))
            {
                page.Append(System.Net.WebUtility.HtmlEncode(template[cursor..match.Index]));
                // A marker with no matching key is kept as its encoded text instead of becoming a
                // field.
                page.Append(TryGetFieldSpan(match, indexOf, placed) ?? System.Net.WebUtility.HtmlEncode(match.Value));
                cursor = match.Index + match.Length;
            }
            page.Append(System.Net.WebUtility.HtmlEncode(template[cursor..]));
            rendered = $"<div class=\"plain\">{page}</div>";
        }
        // The order follows definitions, so fields[i] matches the index written into each span.
        var fields = definitions.Select(p => new FillInField(
            p.Kind switch { PlaceholderKind.Date => "date", PlaceholderKind.Dropdown => "dropdown", _ => "text" },
            p.Key,
            html ? System.Net.WebUtility.HtmlDecode(p.Label) : p.Label,
            html ? [.. p.Options.Select(System.Net.WebUtility.HtmlDecode)] : p.Options)).ToArray();
        var extra = new System.Text.StringBuilder(rendered);
        for (var i = 0; i < definitions.Count; i++)
        {
            // Gives a placeholder with no marker in the body a labelled span after the text, so
            // every definition still gets a control.
            if (!placed.Contains(i))
            {
                extra.Append($"<p class=\"te-more\">{System.Net.WebUtility.HtmlEncode(fields[i].Label)}: <span data-te-field=\"{i}\"></span></p>");
            }
        }
        // A script of this type is not executed; the page script reads it by id as data.
        extra.Append($"<script type=\"application/json\" id=\"te-fields\">{JsonSerializer.Serialize(fields, FillInJson.Default.FillInFieldArray)}</script>");
        extra.Append($"<script nonce=\"{nonce}\">{Script}</script>");
        // Allows images from any source or as data URLs, inline styles, and only scripts carrying
        // this nonce, so the only script that runs is the one added just above.
        var csp = "default-src 'none'; img-src * data:; style-src 'unsafe-inline'; script-src 'nonce-" + nonce + "'";
        return PreviewDocument.Page(extra.ToString(), dark, csp, Style(dark, accent, accentText));
    }

    private static string? TryGetFieldSpan(Match match, Dictionary<string, int> indexOf, HashSet<int> placed)
    {
        // Returns null for text that isn't an exact key after trimming, so "{{ name }}" finds
        // "name" but "{{Name}}" doesn't.
        if (!indexOf.TryGetValue(match.Groups[1].Value.Trim(), out var index)) return null;
        placed.Add(index);
        return $"<span data-te-field=\"{index}\"></span>";
    }

    /// <summary>
    /// Takes the theme flag and the accent colours and returns the rules for inputs, mirrors and
    /// appended fields; the dark theme uses translucent whites over the page background.
    /// </summary>
    private static string Style(bool dark, string accent, string accentText)
    {
        var background = dark ? "rgba(255, 255, 255, 0.06)" : "#ffffff";
        var focus = dark ? "#1f1f1f" : "#ffffff";
        var border = dark ? "rgba(255, 255, 255, 0.09)" : "rgba(0, 0, 0, 0.14)";
        var edge = dark ? "rgba(255, 255, 255, 0.54)" : "rgba(0, 0, 0, 0.45)";
        return $$"""

          .te-input { font: inherit; color: inherit; background: {{background}}; border: 1px solid {{border}}; border-bottom-color: {{edge}}; border-radius: 4px; padding: 2px 6px; margin: 1px 2px; max-width: 100%; box-sizing: border-box; }
          .te-input:focus { outline: none; background: {{focus}}; border-bottom: 2px solid {{accent}}; padding-bottom: 1px; }
          .te-mirror { font-weight: 600; color: {{accentText}}; }
          .te-more { margin: 8px 0 0; }
        """;
    }

    /// <summary>
    /// The lookbehind rejects a marker preceded by a '&lt;' with no '&gt;' after it, i.e. one
    /// inside a tag. In '&lt;a title="{{x}}"&gt;' it doesn't match, but in
    /// '&lt;p&gt;{{x}}&lt;/p&gt;' it does. Group 1 is the text between the braces.
    /// </summary>
    [GeneratedRegex(@"(?<!<[^>]*)\{\{([^}]+)\}\}")]
    private static partial Regex MarkerInText();

    /// <summary>
    /// Used for plain text, where no tags exist, so every marker counts.
    /// </summary>
    [GeneratedRegex(@"\{\{([^}]+)\}\}")]
    private static partial Regex Pattern();
}
