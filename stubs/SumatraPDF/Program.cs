// Placeholder; the printing issue writes the SumatraPDF stand-in.
return 1;
