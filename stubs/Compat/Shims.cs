// Shims for APIs net48 lacks (filled by the platform issue).
