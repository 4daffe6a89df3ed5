// Stand-in for the Obtenix game, which can't be had here: the smallest program that shows it was started.
using System;
using System.Windows.Forms;

static class Obtenix {
    static void Main() { Console.WriteLine("Obtenix stand-in started in "+Environment.CurrentDirectory); MessageBox.Show("Obtenix (stand-in) started in "+Environment.CurrentDirectory,"Obtenix"); }
}
