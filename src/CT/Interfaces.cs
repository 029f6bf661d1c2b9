namespace CT
{
    /// <summary>
    /// Delegate <c>InstructionHandler</c> represents a method to execute.
    /// </summary>
    /// <param name="ev">The evaluator.</param>
    public delegate void InstructionHandler(Evaluator ev);
    /// <summary>
    /// Represents OperandType type.
    /// </summary>
    public enum OperandType
    {
        /// <summary>
        /// Values follow declaration order from 0, so inserting a member renumbers every later one.
        /// </summary>
        numeric,
        stringtype,
        date,
        list,
        comobject,
        xmltype,
        // Other spellings the callers use
        Numeric = numeric, Number = numeric, Decimal = numeric, num = numeric, String = stringtype, Char = stringtype,
        Date = date, dateonly = date, List = list, Xml = xmltype
    }
    /// <summary>
    /// Represents ResolvingLevels type.
    /// </summary>
    public enum ResolvingLevels      // Handle を解決するための総当たり回数 
    {
        /// <summary>
        /// Levels are ordered from narrowest to widest search, so comparisons such as "&gt;=
        /// ToTarget" depend on this order.
        /// </summary>
        SessionOnly,     // 自分の持っている session 内の変数だけで解決できるか...
        ToTarget,        // メモリ上に解決すべき値があるかどうか....そしてそれは上位のセッションなのかどうか 
        Top,          // さらにメモリ外にfetchしなければならないようなものかどうか
    };

    /// <summary>
    /// Delegate <c>ResolvingMathFunction</c> represents a method to execute.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="r">The resolver.</param>
    /// <param name="args">The args.</param>
    /// <param name="notif">The notification handler.</param>
    public delegate decimal ResolvingMathFunction(string name, Resolver r, Op[] args, Handle notif);
    /// <summary>
    /// Delegate <c>ResolvingOpFunction</c> represents a method to execute.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="args">The args.</param>
    /// <param name="ctxt">The context.</param>
    /// <param name="notif">The notification handler.</param>
    public delegate Op ResolvingOpFunction(string name, Op[] args, object ctxt, Handle notif);
    /// <summary>
    /// Delegate <c>ResolvingQuery</c> represents a method to execute.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="list">The list.</param>
    /// <param name="symb">The symbols.</param>
    /// <param name="statistic">The kind of statistic.</param>
    /// <param name="notif">The notification handler.</param>
    public delegate Op ResolvingQuery(object context, ListOp list, SymbolInfo symb, char statistic, Handle notif);
    /// <summary>
    /// Delegate <c>ResolvingSimulation</c> represents a method to execute.
    /// </summary>
    /// <param name="notif">The notification handler.</param>
    /// <param name="r">The resolver.</param>
    /// <param name="ctxt">The context.</param>
    /// <param name="nam">The nam.</param>
    /// <param name="lop">The list operand.</param>
    /// <param name="varia">The variable.</param>
    public delegate Op ResolvingSimulation(Handle notif, Resolver r, object ctxt, string nam, CT.ListOp lop, string varia);
    /// <summary>
    /// Represents TermType type.
    /// </summary>
    public enum TermType
    {
        /// <summary>
        /// The implicit values are normal 0, soft 1, back 2, softback 3.
        /// </summary>
        normal,
        /// <summary>
        /// Represents an instance of soft.
        /// </summary>
        soft,
        back,
        /// <summary>
        /// Represents an instance of softback.
        /// </summary>
        softback
    }

    /// <summary>
    /// Represents TriState type.
    /// </summary>
    public enum TriState
    {
        /// <summary>
        /// Constant is 0 and is therefore the default value of an uninitialised TriState field.
        /// </summary>
        Constant,
        /// <summary>
        /// Represents an instance of nonConst.
        /// </summary>
        NonConst,
        /// <summary>
        /// Represents an instance of cSense.
        /// </summary>
        CSense = 3,
        // The empty (null) state under the names the callers use
        NULL = Constant, tsNull = Constant, Unknown = Constant, Undetermined = Constant, initialstate = Constant
    }

}
