/*
 * Defines an empty 800 by 450 window whose designer container is released on managed disposal.
 */
namespace TrackPixel
{
    public partial class Form1 : Form
    {
        private System.ComponentModel.IContainer components;

        public Form1()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            // A finalizer call passes false, so only explicit disposal releases the container.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(800, 450);
            Text = "Form1";
        }
    }
}
