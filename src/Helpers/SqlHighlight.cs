/*
 * Colours T-SQL text in RichTextBox controls through the attached Text property. Setting it
 * registers the box in a weak table, hooks the theme-change event once, and calls Render. Render
 * splits the text with one regex in Tokenize, classifies word tokens against keyword, type and
 * function sets, and builds a new FlowDocument of coloured runs. Each render reads the current
 * theme to choose the dark or light palette and also restyles the control itself. When the theme
 * changes, each registered box that is still alive is re-rendered from its stored Text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PridaNix.Services;

namespace PridaNix.Helpers;

/// <summary>
/// Lightweight T-SQL syntax highlighting for read-only RichTextBox.
/// Renders into a fresh FlowDocument and assigns it, instead of mutating
/// the existing document in place.
/// Dark / light aware — token colours follow the active theme.
/// </summary>
public static class SqlHighlight
{
    // ── Dark-theme token brushes (VS Code-inspired; stand out against #1E2A3C) ──
    private static readonly Brush FgDefault    = Mk(212, 212, 212);
    /// <summary>
    /// Dark-palette token brushes, picked by ColorFor whenever ThemeService.IsLight is false;
    /// FgDefault above also serves as the document foreground.
    /// </summary>
    private static readonly Brush FgKeyword    = Mk(86, 156, 214);
    private static readonly Brush FgDataType   = Mk(78, 201, 176);
    private static readonly Brush FgFunction   = Mk(220, 220, 170);
    private static readonly Brush FgString     = Mk(206, 145, 120);
    private static readonly Brush FgComment    = Mk(106, 153, 85);
    private static readonly Brush FgNumber     = Mk(181, 206, 168);
    private static readonly Brush FgIdentifier = Mk(156, 220, 254);
    private static readonly Brush FgSysVar     = Mk(128, 203, 196);

    // ── Light-theme token brushes (darker for contrast against #FFFFFF) ──
    private static readonly Brush FgDefaultL    = Mk(28, 28, 30);
    /// <summary>
    /// Light-palette counterparts, picked for each token type when ThemeService.IsLight is true.
    /// </summary>
    private static readonly Brush FgKeywordL    = Mk(0, 0, 255);
    private static readonly Brush FgDataTypeL   = Mk(38, 127, 153);
    private static readonly Brush FgFunctionL   = Mk(121, 94, 38);
    private static readonly Brush FgStringL     = Mk(163, 21, 21);
    private static readonly Brush FgCommentL    = Mk(0, 128, 0);
    private static readonly Brush FgNumberL     = Mk(9, 134, 88);
    private static readonly Brush FgIdentifierL = Mk(0, 16, 128);
    private static readonly Brush FgSysVarL     = Mk(0, 128, 128);

    // Live boxes that need re-rendering when the app theme changes (held weakly, so closed windows can go).
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<RichTextBox, object> _targets = new();
    /// <summary>
    /// Set when the ThemeChanged handler is attached, so the handler is added once no matter how
    /// many boxes register.
    /// </summary>
    private static bool _themeHooked;

    // ── Document / control chrome brushes ──
    private static readonly Brush DocBgDark  = Mk(30, 42, 60);
    /// <summary>
    /// Background, caret and selection brushes applied per theme by ApplyControlChrome and Render.
    /// </summary>
    private static readonly Brush DocBgLight = Mk(255, 255, 255);
    private static readonly Brush CaretDark  = Mk(248, 250, 252);
    private static readonly Brush CaretLight = Mk(15, 23, 42);
    private static readonly Brush SelDark    = Mk(59, 130, 246);
    private static readonly Brush SelLight   = Mk(59, 130, 246);

    /// <summary>
    /// Attached property that holds the raw SQL, with a default of null; each change of value runs
    /// OnTextChanged, which renders it.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached(
            "Text", typeof(string), typeof(SqlHighlight),
            new PropertyMetadata(null, OnTextChanged));

    public static string? GetText(RichTextBox rtb) => (string?)rtb.GetValue(TextProperty);
    public static void SetText(RichTextBox rtb, string? v) => rtb.SetValue(TextProperty, v);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only RichTextBox targets are handled; on any other element the value is stored but never
        // rendered.
        if (d is not RichTextBox rtb) return;
        // AddOrUpdate keeps a single entry per box however often its Text changes, and that entry
        // is what lets theme changes reach the box later.
        _targets.AddOrUpdate(rtb, rtb);
        EnsureThemeHook();

        // Render immediately (works if IsVisible is already true, e.g. popup already open)
        Render(rtb, e.NewValue as string ?? string.Empty);

        // Also re-render once the element is loaded (handles popup first-open case)
        if (!rtb.IsLoaded)
            rtb.Loaded += RichTextBox_Loaded;
    }

    private static void RichTextBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not RichTextBox rtb) return;
        // Unsubscribing first makes this a one-shot handler. The text is read from the property
        // again, so the latest value is rendered rather than the one present when the handler was
        // attached.
        rtb.Loaded -= RichTextBox_Loaded;
        Render(rtb, GetText(rtb) ?? string.Empty);
    }

    /// <summary>
    /// Frozen brushes are read-only, so every document and control can share these static
    /// instances.
    /// </summary>
    private static Brush Mk(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Dark is the default; any state in which ThemeService.IsLight is false selects the dark
    /// palette.
    /// </summary>
    private static bool IsDarkTheme() => !PridaNix.Services.ThemeService.IsLight;

    private static Brush ThemeDocumentBackground()
        => IsDarkTheme() ? DocBgDark : DocBgLight;

    private static Brush ThemeDocumentForeground()
        => IsDarkTheme() ? FgDefault : FgDefaultL;

    /// <summary>
    /// Registers a box for theme updates and redraws it from its current attached Text, or from an
    /// empty string if none is set; a null box is ignored.
    /// </summary>
    public static void ApplyTheme(RichTextBox rtb)
    {
        if (rtb is null) return;
        _targets.AddOrUpdate(rtb, rtb);
        EnsureThemeHook();
        Render(rtb, GetText(rtb) ?? string.Empty);
    }

    private static void ApplyControlChrome(RichTextBox rtb, Brush bg, Brush fg)
    {
        rtb.Background = bg;
        rtb.Foreground = fg;
        rtb.CaretBrush = IsDarkTheme() ? CaretDark : CaretLight;
        rtb.SelectionBrush = IsDarkTheme() ? SelDark : SelLight;
        rtb.BorderBrush = Brushes.Transparent;

        // Overriding these system colour keys in the control's own resources makes any template
        // part that resolves them find the theme colours instead of the operating system's.
        rtb.Resources[SystemColors.WindowBrushKey] = bg;
        rtb.Resources[SystemColors.ControlBrushKey] = bg;
        rtb.Resources[SystemColors.WindowTextBrushKey] = fg;
        rtb.Resources[SystemColors.ControlTextBrushKey] = fg;

        // Colour keys take a Color rather than a Brush, so they are set only when the brush is a
        // SolidColorBrush.
        if (bg is SolidColorBrush bgSb)
            rtb.Resources[SystemColors.WindowColorKey] = bgSb.Color;
        if (fg is SolidColorBrush fgSb)
            rtb.Resources[SystemColors.WindowTextColorKey] = fgSb.Color;
    }

    private static void EnsureThemeHook()
    {
        if (_themeHooked) return;
        _themeHooked = true;
        PridaNix.Services.ThemeService.ThemeChanged += (_, _) =>
        {
            foreach (var rtb in _targets.Select(t => t.Key).ToArray())
            {
                // A box whose render throws is dropped from the table. It is not re-rendered on
                // later theme changes unless its Text is set again or ApplyTheme is called. The
                // ToArray snapshot above lets the box be removed without altering the collection
                // being enumerated.
                try { Render(rtb, GetText(rtb) ?? string.Empty); }
                catch { _targets.Remove(rtb); }
            }
        };
    }

    /// <summary>
    /// Builds the SQL string into a brand-new FlowDocument and assigns it.
    /// Never touches an existing document's blocks/inlines.
    /// </summary>
    public static void Render(RichTextBox rtb, string sql)
    {
        // The theme is read once here and passed to ColorFor for every token in this render.
        var dark = IsDarkTheme();
        var bg = ThemeDocumentBackground();
        var fg = ThemeDocumentForeground();

        ApplyControlChrome(rtb, bg, fg);

        // Build content inside a temporary paragraph
        var para = new Paragraph { Margin = new Thickness(0), LineHeight = double.NaN };

        // Each token becomes one run in source order, so the runs reproduce the input, except that
        // line endings become LineBreak elements.
        foreach (var (type, text) in Tokenize(sql ?? ""))
        {
            // The regex matches CRLF as a single token, so a Windows line ending yields one
            // LineBreak, not two.
            if (text == "\r\n" || text == "\n" || text == "\r")
            {
                para.Inlines.Add(new LineBreak());
                continue;
            }

            // For example, "SELECT @@ROWCOUNT" yields a Keyword run, a Default run for the space,
            // and a SysVar run.
            para.Inlines.Add(new Run(text) { Foreground = ColorFor(type, dark) });
        }

        // Create a NEW FlowDocument and assign it.
        // Explicitly set Background so the FlowDocument doesn't inherit the control's
        // tinted background and create a visible border around the panel.
        var doc = new FlowDocument(para)
        {
            FontFamily   = Consolas,
            FontSize     = rtb.FontSize > 0 ? rtb.FontSize : 12.0,
            PagePadding  = new Thickness(0),
            Background   = bg,
            Foreground   = fg
        };

        // Defensive: zero margin for any paragraph in the document
        doc.Resources[typeof(Paragraph)] = new Style(typeof(Paragraph))
        {
            Setters = { new Setter(Block.MarginProperty, new Thickness(0)) }
        };

        // The same system-key overrides as on the control, set on the document so its content
        // resolves them to the theme colours as well.
        doc.Resources[SystemColors.WindowBrushKey] = bg;
        doc.Resources[SystemColors.ControlBrushKey] = bg;
        doc.Resources[SystemColors.WindowTextBrushKey] = fg;

        // Replacing the whole document discards the previous runs, so repeated renders never pile
        // up content.
        rtb.Document = doc;
    }

    /// <summary>
    /// Default tokens, which include operators, punctuation, whitespace and single-@ variables not
    /// found in any set, use the theme's default foreground.
    /// </summary>
    private static Brush ColorFor(TokenType t, bool dark) => t switch
    {
        TokenType.Keyword    => dark ? FgKeyword    : FgKeywordL,
        TokenType.DataType   => dark ? FgDataType   : FgDataTypeL,
        TokenType.Function   => dark ? FgFunction   : FgFunctionL,
        TokenType.String     => dark ? FgString     : FgStringL,
        TokenType.Comment    => dark ? FgComment    : FgCommentL,
        TokenType.Number     => dark ? FgNumber     : FgNumberL,
        TokenType.Identifier => dark ? FgIdentifier : FgIdentifierL,
        TokenType.SysVar     => dark ? FgSysVar     : FgSysVarL,
        _                    => dark ? FgDefault    : FgDefaultL,
    };

    // ── Keyword / type / function sets ────────────────────────────────────
    private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT","FROM","WHERE","JOIN","INNER","OUTER","LEFT","RIGHT","FULL","CROSS","ON",
        "AND","OR","NOT","IN","LIKE","BETWEEN","EXISTS","IS","NULL","AS","DISTINCT","TOP",
        "WITH","NOLOCK","HAVING","GROUP","ORDER","BY","ASC","DESC","UNION","ALL","EXCEPT",
        "INTERSECT","INTO","VALUES","INSERT","UPDATE","DELETE","SET","MERGE","OUTPUT",
        "PIVOT","UNPIVOT","APPLY","FOR","XML","JSON","PATH","AUTO","RAW","OVER","PARTITION",
        "ROWS","RANGE","UNBOUNDED","PRECEDING","FOLLOWING","CURRENT","ROW","TIES","PERCENT",
        "TABLESAMPLE","OFFSET","FETCH","NEXT","FIRST","ONLY",
        "CREATE","ALTER","DROP","TRUNCATE","TABLE","VIEW","INDEX","PROCEDURE","PROC",
        "FUNCTION","TRIGGER","DATABASE","SCHEMA","CONSTRAINT","PRIMARY","FOREIGN","KEY",
        "UNIQUE","DEFAULT","CHECK","REFERENCES","COLUMN","ADD","MODIFY","RENAME","CLUSTERED",
        "NONCLUSTERED",
        "IF","ELSE","WHILE","BEGIN","END","CASE","WHEN","THEN","RETURN","BREAK","CONTINUE",
        "GOTO","WAITFOR","DELAY","TRY","CATCH","THROW","RAISERROR","PRINT",
        "TRANSACTION","TRAN","COMMIT","ROLLBACK","SAVEPOINT","SAVE","GRANT","DENY","REVOKE",
        "EXEC","EXECUTE","DECLARE","USE","GO","OPTION","RECOMPILE","ROWLOCK","UPDLOCK","TABLOCK",
        "TABLOCKX","READPAST","HOLDLOCK","ENABLE","DISABLE","NOCOUNT","ANSI_NULLS",
        "QUOTED_IDENTIFIER","XACT_ABORT","INSERTED","DELETED","TARGET","SOURCE","MATCHED","USING"
    };
    /// <summary>
    /// Overlaps between sets are settled by the check order in Tokenize. XML is also a keyword and
    /// is coloured as one, while CHAR, NCHAR and MAX get the data type colour even when used as
    /// functions.
    /// </summary>
    private static readonly HashSet<string> DataTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "INT","INTEGER","BIGINT","SMALLINT","TINYINT","BIT","DECIMAL","NUMERIC","FLOAT","REAL",
        "MONEY","SMALLMONEY","CHAR","VARCHAR","NCHAR","NVARCHAR","TEXT","NTEXT","BINARY","VARBINARY",
        "IMAGE","DATETIME","DATETIME2","SMALLDATETIME","DATE","TIME","DATETIMEOFFSET",
        "UNIQUEIDENTIFIER","ROWVERSION","TIMESTAMP","CURSOR","XML","SYSNAME","MAX"
    };
    /// <summary>
    /// LEFT and RIGHT are listed here but are found among the keywords first, so they always get
    /// the keyword colour.
    /// </summary>
    private static readonly HashSet<string> Functions = new(StringComparer.OrdinalIgnoreCase)
    {
        "CONVERT","CAST","PARSE","TRY_CONVERT","TRY_CAST","TRY_PARSE","ISNULL","COALESCE","NULLIF",
        "GETDATE","GETUTCDATE","SYSDATETIME","DATEDIFF","DATEADD","DATENAME","DATEPART","DAY","MONTH",
        "YEAR","FORMAT","LEN","DATALENGTH","CHARINDEX","PATINDEX","SUBSTRING","LEFT","RIGHT","LTRIM",
        "RTRIM","TRIM","REPLACE","STUFF","REPLICATE","REVERSE","UPPER","LOWER","STR","SPACE","ASCII",
        "CHAR","UNICODE","NCHAR","QUOTENAME","PARSENAME","CONCAT","STRING_SPLIT","STRING_AGG",
        "MAX","MIN","SUM","AVG","COUNT","COUNT_BIG","ROW_NUMBER","RANK","DENSE_RANK","NTILE",
        "LAG","LEAD","FIRST_VALUE","LAST_VALUE","ABS","SIGN","CEILING","FLOOR","ROUND","POWER",
        "SQRT","NEWID","SCOPE_IDENTITY","IDENT_CURRENT","OBJECT_ID","OBJECT_NAME","SCHEMA_NAME",
        "DB_NAME","DB_ID","USER_NAME","SUSER_NAME","SUSER_SNAME","SYSTEM_USER","SESSION_USER",
        "ERROR_NUMBER","ERROR_MESSAGE","ERROR_STATE","ERROR_SEVERITY","IIF","CHOOSE","XACT_STATE"
    };

    private enum TokenType { Default, Keyword, DataType, Function, String, Comment, Number, Identifier, SysVar }

    private static readonly Regex Rx = new(
        @"(--[^\r\n]*)|(\/\*[\s\S]*?\*\/)|(N?'(?:''|[^'])*')|(\[[^\]]*\]|""[^""]*"")|([-+*\/=<>!&|^~%]+)|(\b\d+(?:\.\d+)?(?:[eE][+-]?\d+)?\b)|([a-zA-Z_@#][a-zA-Z0-9_@#$]*)|(\r\n|\r|\n)|([ \t]+)|(.)",
        RegexOptions.Compiled);

    /// <summary>
    /// Shared font for every rendered document, used instead of the control's own FontFamily.
    /// </summary>
    private static readonly FontFamily Consolas = new("Consolas");

    private static IEnumerable<(TokenType type, string text)> Tokenize(string sql)
    {
        foreach (Match m in Rx.Matches(sql))
        {
            string v = m.Value;
            // Checks follow the group numbers. Operator, newline, whitespace and single-character
            // matches are not tested, so they fall through to the final Default yield; Render
            // later turns newlines into LineBreak elements.
            if (m.Groups[1].Success || m.Groups[2].Success) { yield return (TokenType.Comment, v); continue; }
            if (m.Groups[3].Success) { yield return (TokenType.String, v); continue; }
            if (m.Groups[4].Success) { yield return (TokenType.Identifier, v); continue; }
            if (m.Groups[6].Success) { yield return (TokenType.Number, v); continue; }
            if (m.Groups[7].Success)
            {
                // Names starting with @@ or # get the SysVar colour before the sets are consulted.
                // A single-@ name goes on to the set checks and usually ends up Default.
                if (v.StartsWith("@@") || v.StartsWith("#")) { yield return (TokenType.SysVar, v); continue; }
                // Set lookups ignore case, so "select" and "SELECT" both match.
                if (Keywords.Contains(v))     { yield return (TokenType.Keyword, v); continue; }
                if (DataTypes.Contains(v))    { yield return (TokenType.DataType, v); continue; }
                if (Functions.Contains(v))    { yield return (TokenType.Function, v); continue; }
                yield return (TokenType.Default, v); continue;
            }
            yield return (TokenType.Default, v);
        }
    }
}
