/*
 * Defines a category-linked rule that renders itself into one SQL clause fragment chosen by its
 * Verb. ToSQL builds a WHERE, ORDER BY or LIMIT clause and then appends Next. For example, Verb
 * "ORDERBY", ElementSlug "price", Condition "DESC" and Next empty give "ORDER BY price DESC".
 */
using IxlaVo.AspNetCore.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IxlaVo.AspNetCore.Services.DContent
{
    public class Rule : AutoIncrementedEntity
    {
        [ForeignKey("Category")]
        public long CategoryId { get; set; }

        [Required]
        public string Verb { get; set; }

        [Required]
        public string ElementSlug { get; set; }

        [Required]
        public string Relation { get; set; }

        [Required]
        public string Condition { get; set; }

        public string Next { get; set; }

        public virtual Category Category { get; set; }

        public string ToSQL()
        {
            var sql = "";

            // WHERE needs slug, relation and condition; ORDERBY needs slug and condition; LIMIT
            // needs only condition. Any other verb or missing part leaves an empty string.
            if (Verb == "WHERE" && !string.IsNullOrEmpty(ElementSlug) &&
                !string.IsNullOrEmpty(Relation) &&
                !string.IsNullOrEmpty(Condition))
            {
                sql = "WHERE " + ElementSlug + " " + Relation + " " + Condition;
            }
            else if (Verb == "ORDERBY" && !string.IsNullOrEmpty(ElementSlug) &&
                !string.IsNullOrEmpty(Condition))
            {
                sql = "ORDER BY " + ElementSlug + " " + Condition;
            }
            else if (Verb == "LIMIT" &&
                !string.IsNullOrEmpty(Condition))
            {
                sql = "LIMIT " + Condition;
            }

            // Next is appended only after a recognised clause, so it never produces text by
            // itself.
            if (sql != "" && !String.IsNullOrEmpty(Next))
                sql += " " + Next;

            return sql;
        }
    }
}
