// Stand-in for the program's hidden strings: the data behind fa.fx is not part of the project,
// so nothing is decoded here and each member returns its own name.
namespace fa;

public static class fx
{
    public static string Cz() => nameof(Cz);
    public static string cA() => nameof(cA);
    public static string cB() => nameof(cB);
    public static string cC() => nameof(cC);
    public static string cD() => nameof(cD);
    public static string cE() => nameof(cE);
    public static string cF() => nameof(cF);
    public static string cG() => nameof(cG);
    public static string cH() => nameof(cH);
    public static string cI() => nameof(cI);
    public static string cJ() => nameof(cJ);
    public static string ca() => nameof(ca);
    public static string cb() => nameof(cb);
    public static string cc() => nameof(cc);
    public static string cd() => nameof(cd);
    public static string ce() => nameof(ce);
    public static string cf() => nameof(cf);
    public static string cg() => nameof(cg);
    public static string ch() => nameof(ch);
    public static string ci() => nameof(ci);
    public static string eP() => nameof(eP);
    public static string m() => nameof(m);
}
