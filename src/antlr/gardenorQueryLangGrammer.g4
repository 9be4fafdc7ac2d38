/*
 * The rule language: rule <name> [<description>] when <condition> then <actions> end.
 * Each condition function is its own rule, reached through functionCall, so that the grandparent
 * of a call nested as an argument is an argument. Commas between arguments are dropped by the
 * lexer, so an argument list holds only its arguments.
 */
grammar gardenorQueryLangGrammer;

gardenorRuleBody : ruleEntry+ EOF ;

ruleEntry : RULE ruleName ruleDescription? whenScope thenScope END ;

ruleName : IDENTIFIER | STRING ;

ruleDescription : STRING ;

whenScope : WHEN expression ;

thenScope : THEN thenExpressionList ;

thenExpressionList : (thenExpression ';'?)+ ;

thenExpression
    : autovalidate     #avaction
    | addcomment       #avaddcomment
    | rerun            #avrerun
    | stopautovalidate #avstoprequest
    | stopsample       #avstopsample
    | stoptest         #avstoptest
    ;

autovalidate : 'autovalidate' '(' argument ')' ;
addcomment : 'addcomment' '(' argumentList ')' ;
rerun : 'rerun' '(' argument ')' ;
stopautovalidate : 'stopautovalidate' '(' argumentList ')' ;
stopsample : 'stopsample' '(' argument ')' ;
stoptest : 'stoptest' '(' argument ')' ;

expression
    : '(' expression ')'
    | '!' expression
    | expression ('<' | '<=' | '>' | '>=') expression
    | expression ('==' | '!=') expression
    | expression '&&' expression
    | expression '||' expression
    | functionCall
    | literal
    ;

functionCall
    : isRequested
    | isResulted
    | hasPreviousResults
    | testResultStatusOf
    | resultOf
    | asnumber
    | isnotrequested
    | isnormal
    | isabnormal
    | resultinrange
    | resultinvalidationrange
    | iscritical
    | resultcontain
    | flagcontain
    ;

isRequested : 'isRequested' '(' argument ')' ;
isResulted : 'isResulted' '(' argument ')' ;
hasPreviousResults : 'hasPreviousResults' '(' argument ')' ;
testResultStatusOf : 'testResultStatusOf' '(' argument ')' ;
resultOf : 'resultOf' '(' argument ')' ;
asnumber : 'asnumber' '(' argument ')' ;
isnotrequested : 'isnotrequested' '(' argument ')' ;
isnormal : 'isnormal' '(' argument ')' ;
isabnormal : 'isabnormal' '(' argument ')' ;
resultinrange : 'resultinrange' '(' testname=argument low=argument high=argument ')' ;
resultinvalidationrange : 'resultinvalidationrange' '(' testname=argument argument* ')' ;
iscritical : 'iscritical' '(' argument ')' ;
resultcontain : 'resultcontain' '(' testname=argument text=argument ')' ;
flagcontain : 'flagcontain' '(' testname=argument flag=argument ')' ;

argumentList : argument+ ;

argument : functionCall | literal ;

literal : STRING | NUMBER | TRUE | FALSE ;

RULE : 'rule' ;
WHEN : 'when' ;
THEN : 'then' ;
END : 'end' ;
TRUE : 'true' ;
FALSE : 'false' ;
NUMBER : '-'? [0-9]+ ('.' [0-9]+)? ;
STRING : '"' ( '\\' . | ~["\\] )* '"' ;
IDENTIFIER : [a-zA-Z_] [a-zA-Z_0-9]* ;
COMMA : ',' -> skip ;
WS : [ \t\r\n]+ -> skip ;
LINE_COMMENT : '//' ~[\r\n]* -> skip ;
