// Placeholder: the extension's own code is not part of this repository.
