namespace Bellenor.Umbraco.SEO.Models;

/// <summary>
/// Represents a single FAQ question-answer pair.
/// </summary>
/// <param name="Question">The question text.</param>
/// <param name="Answer">The answer text.</param>
/// <param name="QuestionMapping">Optional. Property mapping for the question.</param>
/// <param name="AnswerMapping">Optional. Property mapping for the answer.</param>
public record SchemaFaqItem(
    string Question,
    string Answer,
    PropertyMapping? QuestionMapping = null,
    PropertyMapping? AnswerMapping = null);
