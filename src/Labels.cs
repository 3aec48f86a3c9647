/*
 * Supplies the plug-in's fixed strings through parameterless methods: most return their own name,
 * some build on another member by appending "=", and the rest return composite format strings, a
 * separator, a number format, a system variable name or pieces of an image URI, many of them
 * starting with a newline.
 */
namespace AlreNex.FlowArrows
{
    /// <summary>
    /// Stand-in for the table through which the plug-in reads its own strings. Each member returns
    /// its own name, or where a caller needs a particular form (a message with its placeholders, a
    /// format string, a settings key, a keyword, a pack URI), a placeholder of that form.
    /// </summary>
    internal static class Labels
    {
        internal static string A() => nameof(A);
        internal static string a() => nameof(a);
        internal static string B() => nameof(B);
        internal static string b() => nameof(b);
        internal static string C() => nameof(C);
        internal static string c() => "cc";
        internal static string D() => nameof(D);
        internal static string d() => "dd";
        internal static string E() => nameof(E);
        /// <summary>
        /// Builds on b(), giving "b="; the other members that append "=" work the same way, e.g.
        /// f() gives "cc=" because c() returns "cc".
        /// </summary>
        internal static string e() => b() + "=";
        internal static string F() => C() + "=";
        internal static string f() => c() + "=";
        internal static string G() => ",";
        internal static string g() => D() + "=";
        internal static string H() => d() + "=";
        internal static string h() => "0";
        internal static string I() => nameof(I);
        internal static string i() => E() + "=";
        internal static string J() => nameof(J);
        internal static string j() => nameof(j);
        /// <summary>
        /// Text starting with \n begins on a new line when it is written out.
        /// </summary>
        internal static string K() => "\nK";
        internal static string k() => nameof(k);
        internal static string L() => nameof(L);
        internal static string l() => "l ";
        internal static string M() => nameof(M);
        /// <summary>
        /// Composite format string with six placeholders, so string.Format needs at least six
        /// arguments or it throws FormatException.
        /// </summary>
        internal static string m() => "{0},{1},{2},{3},{4},{5}";
        internal static string N() => nameof(N);
        internal static string n() => nameof(n);
        internal static string O() => nameof(O);
        internal static string o() => nameof(o);
        internal static string P() => nameof(P);
        internal static string p() => nameof(p);
        internal static string Q() => "qq";
        internal static string q() => nameof(q);
        /// <summary>
        /// R() returns the pack URI scheme and authority, and r() returns a path beginning with
        /// ";component/", so text placed between the two completes the URI.
        /// </summary>
        internal static string R() => "pack://application:,,,/";
        internal static string r() => ";component/Images/FlowArrows.png";
        internal static string S() => nameof(S);
        internal static string s() => nameof(s);
        /// <summary>
        /// T() and X() both give "0.###": at most three decimals with trailing zeros dropped, so
        /// 2.5 formats as "2.5" and 1.23456 as "1.235".
        /// </summary>
        internal static string T() => "0.###";
        internal static string t() => nameof(t);
        internal static string U() => nameof(U);
        /// <summary>
        /// Eleven placeholders, {0} to {10}, joined by underscores.
        /// </summary>
        internal static string u() => "{0}_{1}_{2}_{3}_{4}_{5}_{6}_{7}_{8}_{9}_{10}";
        internal static string V() => nameof(V);
        internal static string v() => nameof(v);
        internal static string W() => nameof(W);
        internal static string w() => nameof(w);
        internal static string X() => "0.###";
        internal static string x() => nameof(x);
        internal static string Y() => nameof(Y);
        internal static string y() => "\ny";
        /// <summary>
        /// Z(), z(), aA(), aa(), aD(), aE() and ae() are format strings whose arguments must reach
        /// their highest placeholder, from {0} in aE() and ae() to {4} in aD().
        /// </summary>
        internal static string Z() => "\nZ {0} {1}";
        internal static string z() => "\nz {0} {1} {2}";
        internal static string aA() => "\naA {0} {1} {2}";
        internal static string aa() => "\naa {0} {1} {2} {3}";
        internal static string aB() => "\naB ";
        internal static string ab() => "\nab";
        internal static string aC() => "\naC";
        internal static string ac() => "\nac ";
        internal static string aD() => "\naD {0} {1} {2} {3} {4}";
        internal static string ad() => "\nad";
        internal static string aE() => "\naE {0}";
        internal static string ae() => "\nae {0}";
        /// <summary>
        /// FILEDIA is the one name Application.GetSystemVariable knows in this program, giving
        /// (short)1; any other name there throws ArgumentException.
        /// </summary>
        internal static string aF() => "FILEDIA";
        internal static string af() => "\naf";
        internal static string aG() => "\naG ";
        internal static string ag() => "\nag ";
        internal static string aH() => "\naH ";
        internal static string ah() => "\nah";
        internal static string aI() => "aIU";
        internal static string ai() => nameof(ai);
        internal static string aJ() => "\naJ";
    }
}
