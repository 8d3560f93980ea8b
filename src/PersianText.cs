using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// This class represendts Text with Persian(Farsi) supports. It fixes joint
/// to character for now. For fonts support please use fonts that have
/// "Double Enconding". "Mikhak", "Sahel" for sample.
/// </summary>
[AddComponentMenu("UI/PersianText")]
public class PersianText : Text
{
    protected override void Awake()
    {
        base.Awake();
        if (EnglishFont == null)
        {
            EnglishFont = this.font;
        }

        if (PersianFont == null)
        {
            PersianFont = this.font;
        }
    }

    [HideInInspector]
    public string RawText = "";

    [HideInInspector]
    public string SetterText = "";

    //override setter & getter
    public override string text
    {
        get
        {
            string localText = RawText ?? "";

            if (!PersianMap.HasPersianChar(localText))
                return localText;

            return getLinedText(localText, rectTransform.rect.size);
        }
        set
        {
            value = Regex.Replace(value ?? "", @"\p{Cs}", "");
            RawText = value ?? "";

            if (EnglishFont == null)
            {
                EnglishFont = this.font;
            }

            if (PersianFont == null)
            {
                PersianFont = this.font;
            }

            font = (PersianMap.HasPersianChar(RawText) || (numberCheck.IsMatch(RawText) && Localize.CurrentLanguage == Localize.Language.persian)) ?
                                    PersianFont : EnglishFont;

            updateTextLayout();
        }
    }

    /// <summary>
    /// This method fixes the character in the text and also handle the line
    /// seperator characters.
    /// </summary>
    /// <param name="txt"> text with (or without) Persian character </param>
    /// <param name="rectSize"> size of TextRect </param>
    private string getLinedText(string txt, Vector2 rectSize, Boolean verticalLayout = false)
    {
        if (string.IsNullOrEmpty(txt))
        {
            return txt;
        }

        // This setting helps us to customize behaviour between
        // Windows (\r\n) and Mac or Unix (\n)
        txt = txt.Replace("\r\n", "\n");

        string fixedTxtNotReverese = PersianMap.FixPersian(txt, false);
        string fixedTxt = PersianMap.FixPersian(txt, true);

        if (fixedTxt == txt || txt.Length <= 1)
        {
            //did nothing or the text is fixed
            return fixedTxtNotReverese;
        }

        //create generator if not exists
        if (predictGen == null)
        {
            predictGen = new TextGenerator();
        }

        // generate settings (needed for the generator)
        TextGenerationSettings settings = GetGenerationSettings(rectSize);

        try
        {
            fixedTxt = fixedTxt.Reverse().ReverseLines();
            predictGen.Populate(fixedTxt, settings);
        }

        catch (ArgumentException)
        {
            return fixedTxtNotReverese;
        }

        string s = "";
        List<UILineInfo> lineInfos = predictGen.lines as List<UILineInfo>;

        if (lineInfos == null)
        {
            return null;
        }

        if (lineInfos.Count <= 1)
        {
            return fixedTxtNotReverese;
        }


        int j = 1;

        for (int i = 0; i < fixedTxt.Length; i++)
        {
            if (j < predictGen.lineCount && i == lineInfos[j].startCharIdx - 1)
            {
                j++;
                s += "\n";
                //add this to escape bugs
                if ("\n ".Contains(fixedTxt[i].ToString()))
                {
                    //this means , this is a line separator character ,
                    // skip fixedTxt[i]
                    continue;
                }
            }

            s += fixedTxt[i].ToString();
        }

        //reverse back each line and also reverse order of multi lines; without beginning overlap
        return s.ReverseLines().Reverse();
    }

    public string GetLimitedLinedText(string txt, int lineLimit, Boolean verticalLayout = false)
    {
        var text = getLinedText(txt, rectTransform.rect.size, verticalLayout);
        var lines = text.Split('\n');
        var displayList = new List<string>();
        for (var i = 0; i < lineLimit; i++)
        {
            if (i >= lines.Length)
                break;

            displayList.Add(lines[i]);
        }

        var resultText = string.Join("\n", displayList.ToArray());
        if (displayList.Count != lines.Length)
        {
            resultText = resultText + "\n...";
        }

        return resultText;
    }

    private void updateTextLayout(Boolean verticalLayout = false)
    {
        if (RawText != null)
        {
            if (LineLimit > 0)
            {
                base.text = PersianMap.FixPersian(GetLimitedLinedText(RawText, LineLimit, verticalLayout), false);
            }
            else
            {
                base.text = PersianMap.FixPersian(getLinedText(RawText, rectTransform.rect.size, verticalLayout), false);
            }
        }
    }

    protected override void OnRectTransformDimensionsChange()
    {
        base.OnRectTransformDimensionsChange();

        // If we don't do this, we'll get weird padding (because style resets)
        if (!String.IsNullOrEmpty(RawText))
            updateTextLayout();
    }

    /// <summary>
    /// MonoBehaviour Method for Calculations of layouts here.
    /// </summary>
    public override void CalculateLayoutInputVertical()
    {
        base.CalculateLayoutInputVertical();

        // If we don't do this, we'll get weird padding (because style resets)
        if (!String.IsNullOrEmpty(RawText))
            updateTextLayout(true);
    }

    public UnityEngine.Font EnglishFont;

    public UnityEngine.Font PersianFont;

    TextGenerator predictGen;

    Regex numberCheck = new Regex(@"^[+:\-0-9۰-۹]+$");

    [HideInInspector]
    public int LineLimit = -1;
}
