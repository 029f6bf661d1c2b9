/*
 * Walks a token list depth first, calling OnVisitToken before and OnLeaveToken after each token,
 * descending into the cases of switch tokens and the bodies of case tokens, and linking each token
 * to its next sibling.
 */
using System;
using System.Collections.Generic;


namespace Math
{
    public class TokenVisitor
    {
        public delegate void OnToken(Token t);

        public OnToken OnVisitToken=null;
        public OnToken OnLeaveToken = null;

        public void Visit(List<Token> tlist)
        {
            // pt is the previous token in this list only, so next links siblings, and the last
            // token of each list keeps whatever next it already had.
            Token pt = null;
            foreach(var tok in tlist)
            {
                if (OnVisitToken != null)
                    OnVisitToken(tok);

                if (pt != null)
                    pt.next = tok;

                switch(tok.kind)
                {
                    default:
                break;

                case Tokens.iftrue:
                case Tokens.valcase:
                case Tokens.strcase:
                {
                        var switchtok = tok as SwitchToken;
                        Visit(switchtok.cases);
                }
                break;

                case Tokens.elsecase:
                case Tokens.truebranch:
                case Tokens.valis:
                case Tokens.strcmp:
                {
                        var switchtok = tok as StrCaseToken;
                        Visit(switchtok.whentrue);
                }
                break;


                }

                if (OnLeaveToken != null)
                    OnLeaveToken(tok);
                
                pt = tok;
            }
        }
    }
}
